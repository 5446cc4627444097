/*
 * Device list filters; there is no Flags attribute, so a value picks one criterion.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum DeviceFilterType
{
    Undefined = 0,
    OnlyInstalled = 1,
    OnlyNotInstalled = 2,
    OnlyOnline = 3,
    OnlyOffline = 4,
    OnlyLicensed = 5,
    OnlyNonLicensed = 6,
    Agent = 7,
    SuperAgent = 8
}
