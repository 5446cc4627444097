/*
 * Defines a threat summary and the AutoMapper profile that builds it from three kinds of source. A
 * Threat maps with first and last seen taken from its creation and modification times, and with
 * report and device counts taken from whichever scan log matches its type. A URL or file scan log
 * entry maps to a view of its linked threat, with both counts set to zero and the type fixed by
 * the entry class.
 */
using AutoMapper;
using System;
using System.Linq;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class ThreatDto
{
    public Guid Id { get; set; }
    public String Name { get; set; }

    public DateTime FirstSeenTime { get; set; }
    public DateTime LastSeenTime { get; set; }

    public Int32 AffectedDeviceCount { get; set; }

    public Int32 ReportCount { get; set; }

    public ThreatType ThreatType { get; set; }

    public Guid? AgentId { get; set; }
}


public class ThreatDtoProfile : Profile
{
    public ThreatDtoProfile()
    {
        // Example: a File threat with three file log entries from agents A, A and B yields
        // ReportCount 3 and AffectedDeviceCount 2, and the URL log is not read; any other type
        // counts the URL log instead.
        this.CreateMap<Threat, ThreatDto>()
            .ForMember(x => x.FirstSeenTime, opt => opt.MapFrom(o => o.CreationTime))
            .ForMember(x => x.LastSeenTime, opt => opt.MapFrom(o => o.ModificationTime))
            .ForMember(x => x.ReportCount, opt => opt.MapFrom(o => o.ThreatType == ThreatType.File ? o.FileScanLogEntries.Count() : o.UrlScanLogEntries.Count()))
            .ForMember(x => x.AffectedDeviceCount, opt => opt.MapFrom(o => o.ThreatType == ThreatType.File ? o.FileScanLogEntries.Select(f => f.AgentId).Distinct().Count() : o.UrlScanLogEntries.Select(u => u.AgentId).Distinct().Count()));

        // A single entry carries no totals, so both counts are zero; Id, name and times are read
        // through the entry's Threat.
        this.CreateMap<UrlScanLogEntry, ThreatDto>()
            .ForMember(x => x.Id, opt => opt.MapFrom(o => o.Threat.Id))
            .ForMember(x => x.Name, opt => opt.MapFrom(o => o.Threat.Name))
            .ForMember(x => x.FirstSeenTime, opt => opt.MapFrom(o => o.Threat.CreationTime))
            .ForMember(x => x.LastSeenTime, opt => opt.MapFrom(o => o.Threat.ModificationTime))
            .ForMember(x => x.AffectedDeviceCount, opt => opt.MapFrom(o => 0))
            .ForMember(x => x.ReportCount, opt => opt.MapFrom(o => 0))
            .ForMember(x => x.ThreatType, opt => opt.MapFrom(o => ThreatType.Url))
            .ForMember(x => x.AgentId, opt => opt.MapFrom(o => o.AgentId));


        // Unlike the URL entry map, AgentId is not mapped explicitly here, so AutoMapper's
        // matching by name decides it.
        this.CreateMap<FileScanLogEntry, ThreatDto>()
            .ForMember(x => x.Id, opt => opt.MapFrom(o => o.Threat.Id))
            .ForMember(x => x.Name, opt => opt.MapFrom(o => o.Threat.Name))
            .ForMember(x => x.FirstSeenTime, opt => opt.MapFrom(o => o.Threat.CreationTime))
            .ForMember(x => x.LastSeenTime, opt => opt.MapFrom(o => o.Threat.ModificationTime))
            .ForMember(x => x.AffectedDeviceCount, opt => opt.MapFrom(o => 0))
            .ForMember(x => x.ReportCount, opt => opt.MapFrom(o => 0))
            .ForMember(x => x.ThreatType, opt => opt.MapFrom(o => ThreatType.File));
    }
}
