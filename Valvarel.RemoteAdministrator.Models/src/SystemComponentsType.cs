/*
 * Five disabled-component states numbered 1–5, with RealtimeProtectionDisabled last and 0
 * Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum SystemComponentsType
{
    Undefined = 0,
    InternetProtectionDisabled = 1,
    EmailProtectionDisabled = 2,
    DeviceProtectionDisabled = 3,
    FirewallDisabled = 4,
    RealtimeProtectionDisabled = 5
}
