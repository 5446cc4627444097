/*
 * Status values for an action, with Undefined at zero, the value an unset field holds.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum ActionStatus
{
    Undefined = 0,

    Attached = 1,
    Detached = 2,
    Scanned = 3,
    PartlyScanned = 4,
    Canceled = 5,
    NotScanned = 6
}
