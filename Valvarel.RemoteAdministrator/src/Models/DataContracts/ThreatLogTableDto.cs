/*
 * Defines the row shape for a threat-log table and maps ThreatLog, file-scan entries and URL-scan
 * entries into it with AutoMapper. Scan entries get DeviceId and DeviceName from their agent, with
 * an unnamed device shown as empty, and ThreatName from the linked threat. ThreatId and the
 * remaining members match by name.
 */
using AutoMapper;
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class ThreatLogTableDto
    {
        public Guid Id { get; set; }
        public Guid DeviceId { get; set; }
        public string DeviceName { get; set; }
        public Guid ThreatId { get; set; }
        public string ThreatName { get; set; }
        public DateTime DetectedAt { get; set; }
        public string Location { get; set; }
        public ScanAction Action { get; set; }
    }

    public class ThreatLogTableDtoProfile : Profile
    {
        public ThreatLogTableDtoProfile()
        {
            CreateMap<ThreatLog, ThreatLogTableDto>();
            CreateMap<FileScanLogEntry, ThreatLogTableDto>()
                .ForMember(x => x.DeviceName, opt => opt.MapFrom(o => o.Agent.Device.Name ?? ""))
                .ForMember(x => x.DeviceId, opt => opt.MapFrom(o => o.Agent.DeviceId))
                .ForMember(x => x.ThreatName, opt => opt.MapFrom(o => o.Threat.Name))
                .ForMember(x => x.Action, opt => opt.MapFrom(o => o.Action));
            // URL entries always get an empty Location, unlike file entries, whose Location comes
            // from name matching.
            CreateMap<UrlScanLogEntry, ThreatLogTableDto>()
                .ForMember(x => x.DeviceName, opt => opt.MapFrom(o => o.Agent.Device.Name ?? ""))
                .ForMember(x => x.DeviceId, opt => opt.MapFrom(o => o.Agent.DeviceId))
                .ForMember(x => x.Location, opt => opt.MapFrom(o => ""))
                .ForMember(x => x.ThreatName, opt => opt.MapFrom(o => o.Threat.Name))
                .ForMember(x => x.Action, opt => opt.MapFrom(o => o.Action));
        }
    }
}
