/*
 * Device categories; Android and Apple take the implicit values 5 and 6.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum DeviceType
{
    Undefined = 0,
    Mobile = 1,
    NotMobile = 2,
    OnlyWindows = 3,
    OnlyLinux = 4,
    Android,
    Apple,
}
