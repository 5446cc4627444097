/*
 * Typed per-partner configuration: a client uninstall password, several integer limits and
 * interval values, and a dashboard string.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class SettingTypeForPartner
    {
        public string ClientUninstallPassword { get; set; }
        public int MaximumLocationHistory { get; set; }
        public int MaxDayForNotConnectedDevicesToDelete { get; set; }
        public int MaxInactivityDays { get; set; }
        public int RequestSyncTimeInterval { get; set; }
        public int RemoteCheckRequestTimeInterval { get; set; }
        public string DashboardLastThirtyDays { get; set; }
    }
}
