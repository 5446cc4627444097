/*
 * Records one firewall rule event from an agent: rule name, local and remote ports and addresses,
 * application path, protocol and direction.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class FirewallLog
{
    public Guid Id { get; set; }
    
    public Guid AgentId { get; set; }

    public virtual Agent Agent { get; set; }

    public DateTime CreationTime { get; set; }
    
    public string PFRuleName { get; set; }

    /// <summary>
    /// Ports are stored as strings, not parsed numbers.
    /// </summary>
    public string LocalPort { get; set; }

    public string RemotePort { get; set; }

    public string LocalAddress { get; set; }

    public string RemoteAddress { get; set; }

    public string ApplicationPath { get; set; }

    public PFRuleProtocolType PFRuleProtocolType { get; set; }

    public bool IsOutbound { get; set; }

    /// <summary>
    /// Nullable, yet initialised to Guid.Empty rather than null.
    /// </summary>
    public Guid? UniqueId { get; set; } = Guid.Empty;
}
