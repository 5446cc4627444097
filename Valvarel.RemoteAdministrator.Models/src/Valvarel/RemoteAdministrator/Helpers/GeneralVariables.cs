using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Helpers
{
    /// <summary>
    /// Constants and date thresholds shared by the console server, the agent service and the
    /// model library.
    /// </summary>
    public static class GeneralVariables
    {
        /// <summary>
        /// Last part of the engine version (see DevicesModelHelper.GetAgentVersion) from which an
        /// agent reports its personal firewall state.
        /// </summary>
        public const int MinAppVersionForFirewallActive = 270;

        /// <summary>
        /// Folder under the web root that holds the console's uploaded icons; database backups
        /// treat it as a kept folder.
        /// </summary>
        public const string RemoteIcon = "RemoteIcon";

        /// <summary>
        /// Name of the built-in console administrator; names are compared in lower case.
        /// </summary>
        public const string DefaultRemoteAdmin = "remoteadmin";

        // Defaults that the settings fall back to, and that "restore defaults" writes back.
        public const string ClientUninstallPasswordRestore = "";
        public const int MaximumLocationHistoryCountRestore = 100;
        public const int MaxDeviceRegistrationRightRestore = 5;
        public const int MaxFailedLoginAttemptsRestore = 5;
        public const int MaxDayForNotConnectedDevicesToDelete = 30;
        public const int MaxInactivityDays = 90;
        public const int MinDevicesForAutoSuperAgent = 50;
        public const int MaxAutoSuperAgents = 5;

        public static DateTime GetThirtyDaysLater() => DateTime.UtcNow.AddDays(30);

        /// <summary>
        /// An agent or device seen since then counts as connected.
        /// </summary>
        public static DateTime GetTenMinutesAgo() => DateTime.UtcNow.AddMinutes(-10);

        public static DateTime GetOneDayAgo() => DateTime.UtcNow.AddDays(-1);
        public static DateTime GetTenDaysAgo() => DateTime.UtcNow.AddDays(-10);
        public static DateTime GetFourTeenDaysAgo() => DateTime.UtcNow.AddDays(-14);
        public static DateTime GetThirtyDaysAgo() => DateTime.UtcNow.AddDays(-30);

        /// <summary>
        /// Name of the built-in local administrator; names are compared in lower case, as for
        /// DefaultRemoteAdmin.
        /// </summary>
        public const string DefaultLocalAdmin = "localadmin";

        // Input limits of the public API: a user or task name as UserDto's Name (100), a
        // description as UserDto's Description (2000), a group name as GroupDto's Name (2000).
        public const int NameMaxLength = 100;
        public const int DescriptionMaxLength = 2000;
        public const int NameLength = 2000;

        /// <summary>
        /// Page size of the patch management loop.
        /// </summary>
        public const int AHundred = 100;

        /// <summary>
        /// The captcha threshold's default, as DbInitializer seeds MaxFailedLoginAttemptsCaptcha.
        /// </summary>
        public const int MaxFailedLoginAttemptsRestoreCaptcha = 5;

        /// <summary>
        /// A new user's dashboard shows every widget.
        /// </summary>
        public const WidgetType DefaultWidget = WidgetType.ThreatsInLast30Days | WidgetType.TopThreats |
            WidgetType.DeviceDetails | WidgetType.Licenses | WidgetType.LatestThreats | WidgetType.DeviceProtectionStatus |
            WidgetType.CpuUsage | WidgetType.MemoryUsage | WidgetType.LastConnections;

        /// <summary>
        /// Page rights of a non-administrator made through the public API: the users' full set.
        /// </summary>
        public static PageId GetNonAdminUser() => PageId.UsersFull;

        /// <summary>
        /// The logo a report shows: ReportLogo when one is set, else DefaultReportLogo (under the
        /// web root's RemoteIcon folder).
        /// </summary>
        public static string ReportLogo = string.Empty;
        public const string DefaultReportLogo = RemoteIcon + "/ReportLogo.png";

        // Last part of the engine version (see DevicesModelHelper.GetAgentVersion) from which an
        // agent takes each feature; the firewall generation's number.
        public const int MinAppVersionForSuperAgent = 270;
        public const int MinAppVersionForEndpointUninstallation = 270;
        public const int MinAppVersionForDeviceControl = 270;
        public const int MinAppVersionForCustomScan = 270;

        // Hardware a Windows device needs to become an automatic super agent: processor count,
        // physical memory in bytes (8 GiB), free space on one disk in bytes (10 GiB).
        public const int MinProcessorForSuperAgent = 4;
        public const long MinMemoryForSuperAgent = 8L * 1024 * 1024 * 1024;
        public const long MinSizeForSuperAgent = 10L * 1024 * 1024 * 1024;

        /// <summary>
        /// Devices with an agent that logged a file or URL threat, with their agents and group.
        /// </summary>
        public static async Task<List<Device>> GetInfectedDevices(ValvarelDbContext context)
        {
            return await context.Devices
                .Include(x => x.Agents)
                .Include(x => x.Group)
                .Where(x => x.Agents.Any(a => context.FileScanLogEntries.Any(s => s.AgentId == a.Id) ||
                                              context.UrlScanLogEntries.Any(s => s.AgentId == a.Id)))
                .ToListAsync();
        }
    }
}
