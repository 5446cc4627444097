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
