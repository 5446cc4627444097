/*
 * Flattens file-scan and URL-scan log entries into threat-log shapes using AutoMapper profiles,
 * pulling agent, device and threat details out of their navigation properties. ThreatLog is built
 * with explicit null checks, so a missing Agent, Device or Threat yields a default value instead.
 * ThreatLogDto can be mapped straight from either kind of entry or from an existing ThreatLog. The
 * profiles take effect only once registered with an AutoMapper configuration.
 */
using System;
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class ThreatLog
    {
        public Guid Id { get; set; }
        public Guid AgentId { get; set; }
        public AgentType AgentType { get; set; }
        public Guid DeviceId { get; set; }
        public string DeviceName { get; set; }
        public Guid ThreatId { get; set; }
        public string ThreatName { get; set; }
        public DateTime DetectedAt { get; set; }
        public string Location { get; set; }
        /// <summary>
        /// Fingerprint and Size have no counterpart on ThreatLogDto, so they are dropped when a
        /// ThreatLog is mapped onward.
        /// </summary>
        public string Fingerprint { get; set; }
        public long Size { get; set; }
        public ThreatType ThreatType { get; set; }
        public ScanAction Action { get; set; }
        /// <summary>
        /// Id, AgentId, ThreatId, DetectedAt and Location are not configured here, so AutoMapper
        /// fills them by matching names on the source entry. The ThreatType fallback depends on the
        /// entry kind: a URL entry with a null Threat gets ThreatType.Url.
        /// </summary>
        public class ThreatLogProfile : Profile
        {
            public ThreatLogProfile()
            {
                // File Scan Logs mapping
                CreateMap<FileScanLogEntry, ThreatLog>()
                    .ForMember(x => x.AgentType, opt => opt.MapFrom(o => o.Agent != null ? o.Agent.Type : AgentType.RemoteAdministrator))
                    .ForMember(x => x.DeviceId, opt => opt.MapFrom(o => o.Agent != null ? o.Agent.DeviceId : Guid.Empty))
                    .ForMember(x => x.DeviceName, opt => opt.MapFrom(o => o.Agent != null && o.Agent.Device != null ? o.Agent.Device.Name : string.Empty))
                    .ForMember(x => x.ThreatName, opt => opt.MapFrom(o => o.Threat != null ? o.Threat.Name : string.Empty))
                    .ForMember(x => x.ThreatType, opt => opt.MapFrom(o => o.Threat != null ? o.Threat.ThreatType : ThreatType.File));

                // URL Scan Logs mapping
                CreateMap<UrlScanLogEntry, ThreatLog>()
                    .ForMember(x => x.AgentType, opt => opt.MapFrom(o => o.Agent != null ? o.Agent.Type : AgentType.RemoteAdministrator))
                    .ForMember(x => x.DeviceId, opt => opt.MapFrom(o => o.Agent != null ? o.Agent.DeviceId : Guid.Empty))
                    .ForMember(x => x.DeviceName, opt => opt.MapFrom(o => o.Agent != null && o.Agent.Device != null ? o.Agent.Device.Name : string.Empty))
                    .ForMember(x => x.ThreatName, opt => opt.MapFrom(o => o.Threat != null ? o.Threat.Name : string.Empty))
                    .ForMember(x => x.ThreatType, opt => opt.MapFrom(o => o.Threat != null ? o.Threat.ThreatType : ThreatType.Url));
            }
        }
    }

    /// <summary>
    /// Carries the same members as ThreatLog except Fingerprint and Size.
    /// </summary>
    public class ThreatLogDto
    {
        public Guid Id { get; set; }
        public Guid AgentId { get; set; }
        public AgentType AgentType { get; set; }
        public Guid DeviceId { get; set; }
        public string DeviceName { get; set; }
        public Guid ThreatId { get; set; }
        public string ThreatName { get; set; }
        public DateTime DetectedAt { get; set; }
        public string Location { get; set; }
        public ThreatType ThreatType { get; set; }
        public ScanAction Action { get; set; }
    }

    public class ThreatLogDtoProfile : Profile
    {
        public ThreatLogDtoProfile()
        {
            // Every DTO member has a same-named ThreatLog member, so name matching copies all
            // eleven.
            CreateMap<ThreatLog, ThreatLogDto>();
            // ThreatType is fixed to File here rather than read from Threat.ThreatType, unlike the
            // ThreatLog map.
            CreateMap<FileScanLogEntry, ThreatLogDto>()
                .ForMember(x => x.ThreatType, opt => opt.MapFrom(o => ThreatType.File))
                .ForMember(x => x.DeviceName, opt => opt.MapFrom(o => o.Agent.Device.Name ?? ""))
                .ForMember(x => x.DeviceId, opt => opt.MapFrom(o => o.Agent.DeviceId))
                .ForMember(x => x.AgentType, opt => opt.MapFrom(o => o.Agent.Type))
                .ForMember(x => x.ThreatName, opt => opt.MapFrom(o => o.Threat.Name));
            // Location is replaced with a fixed label chosen by the device user's culture. Only
            // the exact value "en" selects the English label, so "en-US" or "tr" both get the
            // other one.
            CreateMap<UrlScanLogEntry, ThreatLogDto>()
                .ForMember(x => x.ThreatType, opt => opt.MapFrom(o => ThreatType.Url))
                .ForMember(x => x.DeviceName, opt => opt.MapFrom(o => o.Agent.Device.Name ?? ""))
                .ForMember(x => x.DeviceId, opt => opt.MapFrom(o => o.Agent.DeviceId))
                .ForMember(x => x.Location, opt => opt.MapFrom(o => o.Agent.Device.User.Culture == "en" ? "URL Threat" : "URL Tehditi"))
                .ForMember(x => x.AgentType, opt => opt.MapFrom(o => o.Agent.Type))
                .ForMember(x => x.ThreatName, opt => opt.MapFrom(o => o.Threat.Name));
        }
    }
}
