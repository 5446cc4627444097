/*
 * Error kinds returned when blocking an IP address, with zero meaning none was set.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum BlockIpErrorType
{
    Undefined = 0,
    CannotBlockIp = 1,
    ServerIp = 2,
    OwnIp = 3,
    PreviouslyEntered = 4,
    PermissionIpInfo = 5
}
