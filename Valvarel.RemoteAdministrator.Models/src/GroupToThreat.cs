namespace Valvarel.RemoteAdministrator.Models;

/// <summary>
/// Links a group to a threat found on its devices.
/// </summary>
public class GroupToThreat
{
    public Guid Id { get; set; }

    public Guid GroupId { get; set; }

    public Guid ThreatId { get; set; }
}
