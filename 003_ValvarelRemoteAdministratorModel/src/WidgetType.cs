namespace Valvarel.RemoteAdministrator.Models;
[Flags]
public enum WidgetType
{
    /// <summary>
    /// These are flags, so several widgets combine. All nine together give 511.
    /// </summary>
    UndUndefined=0,
    ThreatsInLast30Days=1<<0,
    TopThreats=1<<1,
    DeviceDetails=1<<2,
    Licenses=1<<3,
    LatestThreats=1<<4,
    DeviceProtectionStatus=1<<5,
    CpuUsage=1<<6,
    MemoryUsage=1<<7,
    LastConnections=1<<8,
}
