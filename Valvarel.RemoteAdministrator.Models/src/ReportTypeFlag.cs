/*
 * A 64-bit flag set with one bit per report kind, bits 0–39, so several kinds combine by OR; for
 * example, Threats|Devices is 1 + 32 = 33.
 */
namespace Valvarel.RemoteAdministrator.Models;

[Flags]
public enum ReportTypeFlag : long
{
    Undefined = 0,
    Threats = 1 << 0,
    TopThreats = 1 << 1,
    Quarantine = 1 << 2, 
    ThreatsLast30Days = 1 << 3,
    QuarantineLast30Days = 1 << 4,
    Devices = 1 << 5,
    Agents = 1 << 6,
    ServerTasks = 1 << 7,
    ServerTasksLast30Days = 1 << 8,
    ComputersNotConnectedMoreThan10Days = 1 << 9,
    LastConnection = 1 << 10,
    OperatingSystems = 1 << 11,
    FirewallThreats = 1 << 12,
    FirewallThreatsLast30Days = 1 << 13,
    FirewallTopThreats = 1 << 14,
    InstalledSpecificAppDevices = 1 << 15,
    ThreatLogs = 1 << 16,
    AgentNotInstalled = 1 << 17,
    NeedUpdate = 1 << 18,
    Custom = 1 << 19,
    InfectedDevices = 1 << 20,
    ApplicationsOnDevices = 1 << 21,
    FileThreats = 1 << 22,
    TopFileThreats = 1 << 23,
    FileThreatsLast30Days = 1 << 24,
    HardwareOfTheDevice = 1 << 25,
    ApplicationsOnSelectedDevicesAndOrGroups = 1 << 26,
    AuditLogs = 1 << 27,
    PatchNeededApplications = 1 << 28,
    InternetActivities = 1 << 29,
    InternetActivitiesLast30Days = 1 << 30,
    /// <summary>
    /// From bit 31 the shift is on a long, because the int 1 &lt;&lt; 31 is -2147483648 and would
    /// widen to a value with bits 31–63 all set; bits up to 30, such as
    /// InternetActivitiesLast30Days (1073741824), fit an int.
    /// </summary>
    TopInternetActivities = 1L << 31,
    ThreatDetails = 1L << 32,
    DeactivatedUsers = 1L << 33,
    /// <summary>
    /// The last day's internet activity (devices' internetActivity list); not a report of its own.
    /// </summary>
    Daily = 1L << 34,
    AppLogs = 1L << 35,
    ConnectedDevices = 1L << 36,
    EventLogList = 1L << 37,
    RunningPrograms = 1L << 38,
    RunningServices = 1L << 39
}
