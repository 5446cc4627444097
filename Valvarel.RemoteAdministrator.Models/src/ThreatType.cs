/*
 * Threat kinds; All and NetworkThreat are implicit, so All is 3, which equals File|Url, and
 * NetworkThreat is 4.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum ThreatType
{
    Undefined = 0,
    File = 1,
    Url = 2,
    All,
    NetworkThreat
}
