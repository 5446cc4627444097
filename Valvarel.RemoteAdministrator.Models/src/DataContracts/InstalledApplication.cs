/*
 * Describes an installed application and maps it to and from the InstalledApplication entity
 * through AutoMapper.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    using System;
    using AutoMapper;
    using Valvarel.RemoteAdministrator.Models;

    public class InstalledApplicationDto
    {
        public InstalledApplicationDto() { }

        public Guid Id { get; set; }

        public string ProductId { get; set; }

        public string Name { get; set; }

        public string Publisher { get; set; }

        public string Version { get; set; }

        public bool IsDeleted { get; set; }

        public InstalledApplicationType Type { get; set; }
    }

    public class InstalledApplicationDtoProfile : Profile
    {
        public InstalledApplicationDtoProfile()
        {
            // Two maps, one each way, both matched by property name, so a round trip carries Id
            // and IsDeleted too.
            this.CreateMap<InstalledApplication, InstalledApplicationDto>();
            this.CreateMap<InstalledApplicationDto, InstalledApplication>();
        }
    }
}
