/*
 * Describes an installer build and its download progress, with an AutoMapper profile copying
 * Installer entities into it.
 */
namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    using System;
    using AutoMapper;
    using Valvarel.RemoteAdministrator.Models;

    public class InstallerDto
    {
        public Guid Id { get; set; }

        public DateTime CreationTime { get; set; }

        public string Version { get; set; }

        public AgentType AgentType { get; set; }

        public Language Language { get; set; }

        public DeviceArchitecture Architecture { get; set; }

        public ValvarelOperatingSystemFlag ValvarelOperatingSystem { get; set; }

        /// <summary>
        /// IsDownloading and ProgressValue are plain settable values with no range check on the
        /// progress number.
        /// </summary>
        public bool IsDownloading { get; set; }

        public int ProgressValue { get; set; }
    }

    public class InstallerDtoProfile : Profile
    {
        public InstallerDtoProfile()
        {
            // Maps entity to DTO only, matching properties by name.
            this.CreateMap<Installer, InstallerDto>();
        }
    }
}
