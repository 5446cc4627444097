/*
 * Policy assignment state of a device; zero means NotAssigned.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum DevicePolicyStatus
{
    NotAssigned = 0,
    Assigned = 1,
    InUse = 2
}
