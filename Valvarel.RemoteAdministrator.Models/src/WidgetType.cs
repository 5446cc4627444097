/*
 * Flags enum with one bit per widget, bits 0–17; for example, TopThreats|Licenses is 10, and the
 * highest, DefinedLicensesPerApps, is 131072.
 */
namespace Valvarel.RemoteAdministrator.Models;
[Flags]
public enum WidgetType
{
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
    Client=1<<9,
    ClientV2=1<<10,
    Investigation=1<<11,
    Server=1<<12,
    DefinedCertificate=1<<13,
    DefinedLicenses=1<<14,
    Groups=1<<15,
    Connectivity=1<<16,
    DefinedLicensesPerApps=1<<17,
}
