/*
 * Install and protection status of a device, with zero as Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum DeviceStatus
{
    Undefined = 0,
    NotInstalled = 1,
    Protected = 2,
    Unprotected = 3,
    UpdateNeeded = 4,
    RemovedPlanned = 5
}
