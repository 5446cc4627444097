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

        public static DateTime GetThirtyDaysLater() => DateTime.UtcNow.AddDays(30);
    }
}
