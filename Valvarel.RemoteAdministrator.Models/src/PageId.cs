/*
 * A 64-bit flag set with one bit per page or area, bits 0 to 53, plus six composite masks (Full,
 * UsersFull, PartnerFull and three Delete masks) that OR fixed subsets of bits 0–44. Membership is
 * checked with bitwise AND; for example, Full & LookAndFeel is 0. Bits 45–53 are declared after
 * the masks and belong to none of them.
 */
namespace Valvarel.RemoteAdministrator.Models;

[Flags]
public enum PageId : long
{
    /// <summary>
    /// Because Undefined is 0, HasFlag(PageId.Undefined) is true for every value, so it is tested
    /// with == instead.
    /// </summary>
    Undefined = 0,
    /// <summary>
    /// Bits 0–30 use int shifts; these stay positive up to 1 &lt;&lt; 30 = 1073741824 and widen to
    /// long unchanged.
    /// </summary>
    Devices = (1 << 0),
    ValvarelServers = (1 << 1),
    Tasks = (1 << 2),
    ServerTasks = (1 << 3),
    Policies = (1 << 4),
    Deploy = (1 << 5),
    MasterRepository = (1 << 6),
    ScheduledTasks = (1 << 7),
    ThreadLogs = (1 << 8),
    Threats = (1 << 9),
    Quarantine = (1 << 10),
    Reports = (1 << 11),
    Settings = (1 << 12),
    FileWhitelist = (1 << 13),
    FileBlacklist = (1 << 14),
    Users = (1 << 15),
    ExternalMediaWhiteList = (1 << 16),
    Csn = (1 << 17),
    ApiCredentials = (1 << 18),
    Certificates = (1 << 19),
    UrlWhitelist = (1 << 20),
    UrlBlacklist = (1 << 21),
    InstalledApplications = (1 << 22),
    Notifications = (1 << 23),
    LookAndFeel = (1 << 24),
    AuditLogs = (1 << 25),
    Firewall = (1 << 26),
    ExcludedItems = (1 << 27),
    SyslogServer = (1 << 28),
    LDAPServer = (1 << 29),
    UpdateServers = (1 << 30),
    /// <summary>
    /// From bit 31 on, the shift must be on a long: the int 1 &lt;&lt; 31 is -2147483648, which
    /// widens to 0xFFFFFFFF80000000 and would set every bit from 31 to 63.
    /// </summary>
    WindowsProcessBlacklist = 1L << 31,
    LinuxProcessBlacklist = 1L << 32,
    Licenses = 1L << 33,
    ExternalMediaBlackList = 1L << 34,
    ExternalMediaLog = 1L << 35,
    MimeTypes = 1L << 36,
    MediaTypes = 1L << 37,
    ExcludedExtensions = 1L << 38,
    ExcludedPaths = 1L << 39,
    ExcludedWindowsProcesses = 1L << 40,
    ExcludedLinuxProcesses = 1L << 41,
    BlockedIpAddresses = 1L << 42,
    IoCList = 1L << 43,
    ExternalMediaPermission = 1L << 44,

    /// <summary>
    /// Holds 40 of bits 0–44, leaving out LookAndFeel, ExcludedItems, SyslogServer, LDAPServer and
    /// UpdateServers, so Full &amp; LDAPServer is 0.
    /// </summary>
    Full = Devices | ValvarelServers | Tasks | ServerTasks | Policies | ExternalMediaPermission |
           Deploy | MasterRepository | ScheduledTasks | ThreadLogs |
           Threats | Quarantine | Reports | Settings | FileWhitelist | 
           FileBlacklist | Users | ExternalMediaWhiteList | Csn | 
           ApiCredentials | Certificates | UrlWhitelist | UrlBlacklist | 
           InstalledApplications | Notifications | 
           AuditLogs | Firewall | WindowsProcessBlacklist | LinuxProcessBlacklist | 
           Licenses | ExternalMediaBlackList | ExternalMediaLog | MimeTypes | 
           MediaTypes | ExcludedExtensions | ExcludedPaths | ExcludedWindowsProcesses | 
           ExcludedLinuxProcesses | BlockedIpAddresses | IoCList,

    /// <summary>
    /// Full without Certificates, Licenses and BlockedIpAddresses, which is 37 bits.
    /// </summary>
    UsersFull = Devices | ValvarelServers | Tasks | ServerTasks | Policies | Deploy | MasterRepository | ScheduledTasks | ThreadLogs |
                Threats | Quarantine | Reports | Settings | FileWhitelist | FileBlacklist | Users | ExternalMediaWhiteList | Csn |
                ApiCredentials | UrlWhitelist | UrlBlacklist | InstalledApplications | Notifications | AuditLogs | Firewall |
                WindowsProcessBlacklist | LinuxProcessBlacklist | ExternalMediaBlackList | ExternalMediaLog | MimeTypes | MediaTypes |
                ExcludedExtensions | ExcludedPaths | ExcludedWindowsProcesses | ExcludedLinuxProcesses | IoCList | ExternalMediaPermission,

    /// <summary>
    /// 24 bits, including LDAPServer and UpdateServers, which UsersFull lacks, so UsersFull &amp;
    /// DeleteUserFull does not equal DeleteUserFull.
    /// </summary>
    DeleteUserFull = Tasks | ServerTasks | Policies | ScheduledTasks | FileWhitelist | FileBlacklist | ExternalMediaWhiteList |
                UrlWhitelist | UrlBlacklist | Firewall | LDAPServer | UpdateServers | WindowsProcessBlacklist | LinuxProcessBlacklist | 
                ExternalMediaBlackList | ExternalMediaLog | MimeTypes | MediaTypes | ExcludedExtensions | ExcludedPaths |
                ExcludedWindowsProcesses | ExcludedLinuxProcesses | IoCList | ExternalMediaPermission,

    /// <summary>
    /// 28 bits; unlike DeleteUserFull it includes ApiCredentials, Certificates, Notifications,
    /// SyslogServer and BlockedIpAddresses, and it leaves out ExternalMediaLog.
    /// </summary>
    DeleteAdminFull = Tasks | ServerTasks | Policies | ScheduledTasks | FileWhitelist | 
                      FileBlacklist | ExternalMediaWhiteList | 
                      ApiCredentials | Certificates | UrlWhitelist | UrlBlacklist | 
                      Notifications | Firewall | SyslogServer | LDAPServer 
                      | UpdateServers | WindowsProcessBlacklist | ExternalMediaPermission |
                      LinuxProcessBlacklist | ExternalMediaBlackList | MimeTypes | 
                      MediaTypes | ExcludedExtensions | ExcludedPaths | ExcludedWindowsProcesses | 
                      ExcludedLinuxProcesses | BlockedIpAddresses | IoCList,

    /// <summary>
    /// Full without ApiCredentials, Certificates and BlockedIpAddresses, which is 37 bits; compared
    /// with UsersFull it adds Licenses and drops ApiCredentials.
    /// </summary>
    PartnerFull = Devices | ValvarelServers | Tasks | ServerTasks | Policies | Deploy | MasterRepository | ScheduledTasks | ExternalMediaPermission |
                  ThreadLogs | Threats | Quarantine | Reports | Settings | FileWhitelist | FileBlacklist | Users | 
                  ExternalMediaWhiteList | Csn | UrlWhitelist | UrlBlacklist | InstalledApplications | Notifications |
                  AuditLogs | Firewall |
                  WindowsProcessBlacklist | LinuxProcessBlacklist | Licenses | ExternalMediaBlackList | ExternalMediaLog | MimeTypes | 
                  MediaTypes | ExcludedExtensions | ExcludedPaths | ExcludedWindowsProcesses | ExcludedLinuxProcesses | IoCList,

    /// <summary>
    /// DeleteUserFull plus Notifications and Licenses, which is 26 bits.
    /// </summary>
    DeletePartnerFull = Tasks | ServerTasks | Policies | ScheduledTasks |
                  FileWhitelist | FileBlacklist | 
                  ExternalMediaWhiteList | UrlWhitelist | UrlBlacklist | Notifications |
                  Firewall | LDAPServer | UpdateServers | ExternalMediaPermission |
                  WindowsProcessBlacklist | LinuxProcessBlacklist | Licenses | ExternalMediaBlackList | ExternalMediaLog | MimeTypes | 
                  MediaTypes | ExcludedExtensions | ExcludedPaths | ExcludedWindowsProcesses | ExcludedLinuxProcesses | IoCList,

    /// <summary>
    /// Bits 45–53 take explicit 1L shifts, and none of the masks above includes them, so Full &amp;
    /// Dashboard is 0; the highest, MeasurementPageId, is 2^53 = 9007199254740992.
    /// </summary>
    ScanPaths = 1L << 45,
    Dashboard = 1L << 46,
    Profile = 1L << 47,
    SettingsEditInviteCodeGroupId = 1L << 48,
    SettingsEditInviteCodeUserId = 1L << 49,
    PermittedGroupsSelectToUserParentId = 1L << 50,
    DepartmentsSelectToUserGroupId = 1L << 51,
    PermittedGroupsPageId = 1L << 52,
    MeasurementPageId = 1L << 53,
}
