/*
 * Change direction of hardware data: down, up or unchanged.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum HardwareDataStatus
{
    Undefined = 0,
    Down = 1,
    Up = 2,
    Unchanged = 3
}
