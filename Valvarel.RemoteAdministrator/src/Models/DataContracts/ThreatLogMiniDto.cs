/*
 * Defines a compact threat-log record and the AutoMapper profile that fills it from ThreatLog,
 * FileScanLogEntry and UrlScanLogEntry. Both scan-entry maps reach the device through the entry's
 * agent, take the threat type from the linked threat, copy Action and always report IsWhitelisted
 * as false. Every other member comes from AutoMapper's name matching.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class ThreatLogMiniDto
    {
        public Guid Id { get; set; }
        public Guid AgentId { get; set; }
        public AgentType AgentType { get; set; }
        public Guid DeviceId { get; set; }
        public string DeviceName { get; set; }
        public Guid? GroupId { get; set; }
        public DateTime DetectedAt { get; set; }
        public string Location { get; set; }
        public ThreatType ThreatType { get; set; }
        public bool IsWhitelisted { get; set; }
        public string Fingerprint { get; set; }
        public long Size { get; set; }
        public ScanAction Action { get; set; }
    }

    public class ThreatLogMiniDtoProfile : Profile
    {
        public ThreatLogMiniDtoProfile()
        {
            // ThreatLog has no member rules, so a member here is filled only when ThreatLog has a
            // property with the same name.
            CreateMap<ThreatLog, ThreatLogMiniDto>();
            // A device with a null name gives an empty DeviceName rather than null. The file and
            // URL maps are otherwise identical.
            CreateMap<FileScanLogEntry, ThreatLogMiniDto>()
                .ForMember(x => x.DeviceName, opt => opt.MapFrom(o => o.Agent.Device.Name ?? ""))
                .ForMember(x => x.DeviceId, opt => opt.MapFrom(o => o.Agent.DeviceId))
                .ForMember(x => x.ThreatType, opt => opt.MapFrom(o => o.Threat.ThreatType))
                .ForMember(x => x.IsWhitelisted, opt => opt.MapFrom(o => false))
                .ForMember(x => x.Action, opt => opt.MapFrom(o => o.Action));
            CreateMap<UrlScanLogEntry, ThreatLogMiniDto>()
                .ForMember(x => x.DeviceName, opt => opt.MapFrom(o => o.Agent.Device.Name ?? ""))
                .ForMember(x => x.DeviceId, opt => opt.MapFrom(o => o.Agent.DeviceId))
                .ForMember(x => x.ThreatType, opt => opt.MapFrom(o => o.Threat.ThreatType))
                .ForMember(x => x.IsWhitelisted, opt => opt.MapFrom(o => false))
                .ForMember(x => x.Action, opt => opt.MapFrom(o => o.Action));
        }
    }
}
