namespace Valvarel.RemoteAdministrator.Models;

/// <summary>
/// Task numbers travel between the server and agents and are stored, so each value must stay fixed;
/// add new types at the end only. Enable and disable pairs do not sit next to each other.
/// </summary>
public enum AgentTaskType
{
    Undefined = 0,
    WakeUp = 1,
    Shutdown = 2,
    EnableProtection = 3,
    DisableProtection = 4,
    QuickScan = 5,
    FullScan = 6,
    Update = 7,
    SendMessage = 8,
    Quarantine = 9,
    SetPassword = 10,
    EnableNotifications = 11,
    DisableNotifications = 12,
    DisableExternalDriveManagement = 13,
    EnableExternalDriveManagement = 14,
    DisableSystemTray = 15,
    EnableSystemTray = 16,
    UninstallInstalledApplication = 17,
    RestartComputer = 18,
    InstallUpdate = 19,
    RingDevice = 20,
    SendCoordinate = 21,
    FactoryReset = 22,
    EnableSsnLock = 23,
    GetCurrentGps = 24,
    Policies = 25,
    DisableSsnLock = 26,
    BlockApplication = 27,
    UnblockApplication = 28,
    AddApplicationToException = 29,
    RemoveApplicationException = 30,
    DeleteFromWhiteList = 31,
    CustomScan = 32,
    TemporaryPassword = 33,
    SuperAgent = 34,
    FirewallStatus = 35,
    UninstallOtherAV = 36,
    Rollback = 37,
    InstallEndpoint = 38,
    DownloadQuarantineFiles = 39,
    /// <summary>
    /// A push to a mobile agent that carries settings or a scheduled subtask list rather than one task.
    /// </summary>
    Agent = 40,
    LinuxIp = 41,
    RunScript = 42,
    ProductActivation = 43,
    RestartSupportUser = 44,
    Uninstallation = 45,
    ForceUninstallation = 46,
}
