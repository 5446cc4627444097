/*
 * Online or offline state of an agent, with zero as Undefined, the value an unset field holds.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum AgentConnectivityStatus
{
    Undefined = 0,

    Online = 1,
    Offline = 2,
}
