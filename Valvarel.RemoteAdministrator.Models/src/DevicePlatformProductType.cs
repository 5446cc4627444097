/*
 * Product type of a device platform, with Undefined at zero.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum DevicePlatformProductType
{
    Undefined = 0,

    Workstation = 1,
    DomainController = 2,
    Server = 3,
    Other = 4,
    Android = 5
}
