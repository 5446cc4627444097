/*
 * Bit flags for notification settings; for example IsEmail|IsSyslog is 3, and 127 sets all seven
 * bits.
 */
namespace Valvarel.RemoteAdministrator.Models;

[Flags]
public enum NotificationSettingsFlag
{
    Undefined = 0,
    IsEmail = 1 ,
    IsSyslog = 2,
    IsCpuChangeActive = 4,
    IsNetworkAdapterChangeActive = 8,
    IsMemoryChange = 16,
    IsStorageDiskChange = 32,
    OneTimeInformationNotification = 64,
}
