/*
 * Describes an agent installer build, and AutoMapper fills every field from Installer by name.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class InstallerDto
    {
        public Guid Id { get; set; }
        public DateTime CreationTime { get; set; }
        public string Version { get; set; }
        public AgentType AgentType { get; set; }
        public Language Language { get; set; }
        public DeviceArchitecture Architecture { get; set; }
        public ValvarelOperatingSystemFlag ValvarelOperatingSystem { get; set; }
        public bool IsDownloading { get; set; }
        public int ProgressValue { get; set; }
    }

    public class InstallerDtoProfile : Profile
    {
        public InstallerDtoProfile()
        {
            // The map goes only from entity to DTO, so this profile cannot turn an InstallerDto
            // back into an Installer.
            CreateMap<Models.Installer, InstallerDto>();
        }
    }
}
