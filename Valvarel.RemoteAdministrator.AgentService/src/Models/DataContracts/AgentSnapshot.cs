/*
 * Holds two logic-free shapes of an agent status report: a full one with nested device, antivirus
 * and location parts, and a reduced one that keeps the same flags and the antivirus part. Every
 * property starts at its type default (false, zero or null) until something sets it.
 */
namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    using Valvarel.RemoteAdministrator.Models;
    using Valvarel.RemoteAdministrator.Models.DataContracts;

    /// <summary>
    /// Agent status report that carries the device, antivirus and location details alongside the
    /// protection flags.
    /// </summary>
    public class AgentSnapshot
    {
        public AgentState State { get; set; }

        public bool IsWebProtectionEnabled { get; set; }

        public bool IsPersonalFirewallActive { get; set; }

        public bool IsEmailProtectionEnabled { get; set; }

        public bool NotificationState { get; set; }

        public bool IsExternalDriveManagementAllowed { get; set; }

        public bool IsSystemTrayDisabled { get; set; }

        public long PolicyVersion { get; set; }

        /// <summary>
        /// ActiveUser and the nested Device, Antivirus and DeviceLocationDto objects stay null when
        /// unset, so readers must check them before dereferencing.
        /// </summary>
        public string ActiveUser { get; set; }

        public DeviceSnapshot Device { get; set; }

        public AntivirusSnapshot Antivirus { get; set; }

        /// <summary>
        /// Named after its type rather than its content, unlike the other members; DeviceDto
        /// exposes the same type under the name DeviceLocation.
        /// </summary>
        public DeviceLocationDto DeviceLocationDto { get; set; }

        public RiskLevel RiskLevel { get; set; }

        public bool IsRealtimeProtectionEnabled { get; set; }
    }

    /// <summary>
    /// Same status report without the device and location parts; the protection flags and antivirus
    /// details match AgentSnapshot.
    /// </summary>
    public class AgentSnapshotV2
    {
        public AgentState State { get; set; }

        public bool IsWebProtectionEnabled { get; set; }

        public bool IsPersonalFirewallActive { get; set; }

        public bool IsEmailProtectionEnabled { get; set; }

        public bool NotificationState { get; set; }

        public bool IsExternalDriveManagementAllowed { get; set; }

        public bool IsSystemTrayDisabled { get; set; }

        public long PolicyVersion { get; set; }

        public string ActiveUser { get; set; }

        public AntivirusSnapshot Antivirus { get; set; }

        public RiskLevel RiskLevel { get; set; }

        public bool IsRealtimeProtectionEnabled { get; set; }
    }
}
