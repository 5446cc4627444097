using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

/// <summary>
/// Flat agent summary; DeviceId and DeviceName stand in for a nested device object.
/// </summary>
public class AgentMiniDto
{
    public Guid Id { get; set; }
    public Guid DeviceId { get; set; }

    public AgentType Type { get; set; }
    public AgentState State { get; set; }
    public DateTime LastSeenTime { get; set; }
    public string HostAddress { get; set; }
    public string DeviceName { get; set; }
    public string Version { get; set; }
    public DevicePlatform Platform { get; set; }
}

public class AgentMiniDtoProfile : AutoMapper.Profile
{
    public AgentMiniDtoProfile()
    {
        // The list projects in the database, where the stored address number has no dotted form, so
        // HostAddress stays empty here (the agent's details give it).
        CreateMap<Agent, AgentMiniDto>()
            .ForMember(x => x.HostAddress, o => o.Ignore())
            .ForMember(x => x.Version, o => o.MapFrom(s => s.AntivirusEngineVersion))
            .ForMember(x => x.Platform, o => o.MapFrom(s => s.Device.PlatformType));
    }
}
