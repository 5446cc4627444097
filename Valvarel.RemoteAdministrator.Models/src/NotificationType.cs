/*
 * Seventeen notification kinds with explicit consecutive values 1–17 and 0 Undefined; because
 * every number is written out, moving a line does not renumber members, and the next free value is
 * 18.
 */
using Microsoft.AspNetCore.Http;

namespace Valvarel.RemoteAdministrator.Models;

public enum NotificationType
{
    Undefined = 0,
    LicenseKeyUserLimitWarning = 1,
    LicenseKeyExpiredWarning = 2,
    OutdatedDatabaseWarning = 3,
    FailedServerTaskAlert = 4,
    OfflineDeviceAlert = 5,
    MaliciousAttackAlert = 6,
    FirewallAttackAlert = 7,
    MaliciousFileAttackAlert = 8,
    CurrentInstallerAlert = 9,
    HighRamUsageWarning = 10,
    HighCpuUsageWarning = 11,
    NewDeviceAlert = 12,
    ProtectionDisabledWarning = 13,
    HardwareChangeWarning = 14,
    GroupChangeWarning = 15,
    MediaPermissionWarning = 16,
    SourceLimitWarning = 17,
}
