/*
 * Describes a quarantined file for clients; the AutoMapper profile below builds it from a
 * FileScanLogEntry.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    using System;
    using AutoMapper;

    public class QuarantineDto
    {
        public Guid Id { get; set; }

        public Guid AgentId { get; set; }

        public Guid DeviceId { get; set; }

        public Guid ThreatId { get; set; }

        public Guid UniqueId { get; set; }

        public string Location { get; set; }

        public DateTime DetectedAt { get; set; }

        public string DeviceName { get; set; }

        public string ThreatName { get; set; }

        public string Version { get; set; }
    }

    public class QuarantineDtoProfile : Profile
    {
        public QuarantineDtoProfile()
        {
            // DeviceName and Version are read through Agent and Agent.Device. The remaining fields
            // are left to AutoMapper's matching of members by the same name.
            this.CreateMap<FileScanLogEntry, QuarantineDto>()
                .ForMember(x => x.DeviceName, prop =>
                {
                    prop.MapFrom(o => o.Agent.Device.Name);
                })
                .ForMember(x => x.Version, prop =>
                {
                    prop.MapFrom(o => o.Agent.AntivirusEngineVersion);
                });
        }
    }


}
