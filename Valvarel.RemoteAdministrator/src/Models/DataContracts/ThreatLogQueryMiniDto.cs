/*
 * Defines the query-side threat record, which has the same shape as ThreatLogMiniDto but no
 * Action, and its AutoMapper profile. ThreatLog maps only by matching names. File-scan and
 * URL-scan entries take DeviceId and DeviceName through their agent, with a null device name
 * becoming empty. They take ThreatType from the linked threat and set IsWhitelisted to false
 * whatever the source holds.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class ThreatLogQueryMiniDto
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
    }

    public class ThreatLogQueryMiniDtoProfile : Profile
    {
        public ThreatLogQueryMiniDtoProfile()
        {
            // With no explicit rules, each member here depends on ThreatLog having a property of
            // the same name or flattened path.
            CreateMap<ThreatLog, ThreatLogQueryMiniDto>();
            CreateMap<FileScanLogEntry, ThreatLogQueryMiniDto>()
                .ForMember(x => x.DeviceName, opt => opt.MapFrom(o => o.Agent.Device.Name ?? ""))
                .ForMember(x => x.DeviceId, opt => opt.MapFrom(o => o.Agent.DeviceId))
                .ForMember(x => x.ThreatType, opt => opt.MapFrom(o => o.Threat.ThreatType))
                .ForMember(x => x.IsWhitelisted, opt => opt.MapFrom(o => false));
            CreateMap<UrlScanLogEntry, ThreatLogQueryMiniDto>()
                .ForMember(x => x.DeviceName, opt => opt.MapFrom(o => o.Agent.Device.Name ?? ""))
                .ForMember(x => x.DeviceId, opt => opt.MapFrom(o => o.Agent.DeviceId))
                .ForMember(x => x.ThreatType, opt => opt.MapFrom(o => o.Threat.ThreatType))
                .ForMember(x => x.IsWhitelisted, opt => opt.MapFrom(o => false));
        }
    }
}
