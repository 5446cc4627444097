namespace Valvarel.RemoteAdministrator.Models;

/// <summary>
/// Names of policy properties (PolicyProperty.Name holds the member's name): the log servers and
/// the update servers a policy hands to its agents, each a comma-separated list of server ids.
/// </summary>
public enum PolicyPropertyEnum
{
    LogServers,
    UpdateServers
}
