using System;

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

        // Cutoffs of the reports and charts, counted back from now (UTC).
        public static DateTime GetOneDayAgo() => DateTime.UtcNow.AddDays(-1);
        public static DateTime GetTenDaysAgo() => DateTime.UtcNow.AddDays(-10);
        public static DateTime GetFourTeenDaysAgo() => DateTime.UtcNow.AddDays(-14);
        public static DateTime GetThirtyDaysAgo() => DateTime.UtcNow.AddDays(-30);

        /// <summary>
        /// Logo put in the report templates' ${logo}: ReportLogo when set, else the default file
        /// beside the templates.
        /// </summary>
        public static string ReportLogo { get; set; }
        public const string DefaultReportLogo = "logo.png";
    }
}
