/*
 * Installed package kinds; there is no Undefined member, so an unset value reads as Msi (0).
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum InstalledApplicationType
{
    Msi = 0,
    Dpkg = 1,
    Snap = 2,
}
