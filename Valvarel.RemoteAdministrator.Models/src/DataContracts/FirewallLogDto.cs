/*
 * Flat record of one firewall event: the device, the rule name, local and remote ports and
 * addresses, the application path, the protocol and the direction.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class FirewallLogDto
{
    /// <summary>
    /// These nullable ids default to Guid.Empty, not null, so an unset id reads as Empty unless
    /// null is assigned explicitly.
    /// </summary>
    public Guid? Id { get; set; } = Guid.Empty;
    public DateTime CreationTime { get; set; }
    public string DeviceName { get; set; }
    public Guid? AgentId { get; set; } = Guid.Empty;
    public Guid? UniqueId { get; set; } = Guid.Empty;
    public string PFRuleName { get; set; }
    public string LocalPort { get; set; }
    public string RemotePort { get; set; }
    public string LocalAddress { get; set; }
    public string RemoteAddress { get; set; }
    public string ApplicationPath { get; set; }
    public PFRuleProtocolType Protocol { get; set; }
    public bool IsOutbound { get; set; }
}
