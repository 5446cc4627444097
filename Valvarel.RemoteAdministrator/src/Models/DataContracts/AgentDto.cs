using AutoMapper;
using System;
using System.Linq.Expressions;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class AgentDto
{
    public Guid Id { get; set; }
    public AgentType Type { get; set; }
    public AgentState State { get; set; }
    public DateTime LastSeenTime { get; set; }
    public string HostAddress { get; set; }
    public DeviceSummaryDto Device { get; set; }
    public AntivirusSnapshot Antivirus { get; set; }
}

public class AgentDtoProfile : Profile
{
    public AgentDtoProfile()
    {
        // Antivirus is built from the two version fields, so AgentDto always carries an
        // AntivirusSnapshot even when both versions are null; host address is renamed.
        CreateMap<Agent, AgentDto>()
            .ForMember(
                d => d.Antivirus,
                o => o.MapFrom<AntivirusSnapshot>(s => new AntivirusSnapshot
                {
                    EngineVersion = s.AntivirusEngineVersion,
                    DatabaseVersion = s.AntivirusDatabaseVersion
                })
            )
            .ForMember(x=>x.HostAddress, prop => prop.MapFrom(o=>o.HostAddressIpAddress));
    }
}
