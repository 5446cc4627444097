/*
 * Risk check flags for a device, with one bit per check, combined with OR.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models;

[Flags]
public enum DeviceRiskStatus
{
    Undefined = 0,
    IsHaveNotAgent = 1 << 0,
    IsDeviceProtectionActive = 1 << 1,
    IsInternetProtectionActive = 1 << 2,
    IsEmailProtectionActive = 1 << 3,
    IsDatabaseUpToDate = 1 << 4,
    IsHaveWindowsUpdate = 1 << 5,
    IsPersonalFirewallActive = 1 << 6,
    IsRealtimeProtectionActive = 1 << 7,
    /// <summary>
    /// Full is (1 &lt;&lt; 8) - 1 = 255, which sets bits 0 to 7, so AndroidUpdateStatus at 256 is
    /// not part of it.
    /// </summary>
    Full = (1 << 8) - 1,
    AndroidUpdateStatus = 1 << 8
}
