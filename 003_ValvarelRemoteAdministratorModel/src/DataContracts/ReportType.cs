namespace Valvarel.RemoteAdministrator.Models.DataContracts;

/// <summary>
/// The numbers run 1, 2, 3 in the same order as ReportTypeFlag's bits, so the value for bit n is n
/// + 1. For example, ThreatLogs, bit 16, is 17 here. The two enums must be extended together.
/// </summary>
public enum ReportType: long
{
    Undefined = 0,
    Threats = 1,
    TopThreats = 2,
    Quarantine = 3, 
    ThreatsLast30Days = 4,
    QuarantineLast30Days = 5,
    Devices = 6,
    Agents = 7,
    ServerTasks = 8,
    ServerTasksLast30Days = 9,
    ComputersNotConnectedMoreThan10Days = 10,
    LastConnection = 11,
    OperatingSystems = 12,
    FirewallThreats = 13,
    FirewallThreatsLast30Days = 14,
    FirewallTopThreats = 15,
    DevicesThatInstalledSpecificApp = 16,
    ThreatLogs = 17,
    AgentNotInstalled = 18,
    NeedUpdate = 19,
    Custom = 20,
    InfectedDevices = 21,
    ApplicationsOnDevices = 22,
    FileThreats = 23,
    TopFileThreats = 24,
    FileThreatsLast30Days = 25,
    HardwaresOnDevices = 26,
    ApplicationsOnSelectedDevicesAndOrGroups = 27,
    AuditLogs = 28,
    PatchNeededApplications = 29,
    InternetActivities = 30,
    InternetActivitiesLast30Days = 31,
    TopInternetActivities = 32,
    ThreatDetails =33,
    DeactivatedUsers = 34,
    ActionTaken = 35,
    WebScan = 36,
    PolicyCompliance = 37,
}
