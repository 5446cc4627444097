/*
 * Data contract holding a single agent version string.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class AgentVersionForGroup
{
    public string AgentVersion { get; set; }
}
