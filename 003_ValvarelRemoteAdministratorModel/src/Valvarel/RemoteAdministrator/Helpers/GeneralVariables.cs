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

        /// <summary>
        /// What a Windows device needs before its agent is made a super agent automatically:
        /// engine version (last part, as GetAgentVersion reads it), processor count, physical
        /// memory in bytes and free space on one disk in bytes.
        /// </summary>
        public const int MinAppVersionForSuperAgent = 250;
        public const int MinProcessorForSuperAgent = 4;
        public const long MinMemoryForSuperAgent = 8L * 1024 * 1024 * 1024;
        public const long MinSizeForSuperAgent = 20L * 1024 * 1024 * 1024;

        /// <summary>
        /// Page size for batched reads.
        /// </summary>
        public const int AHundred = 100;
    }
}
