/*
 * Holds a flat copy of an agent record, mapped both ways with Agent by RedisAgentDtoProfile: ids
 * and audit times, the device, type and state, protection and policy flags, last contact, engine
 * and database version strings, update-sync flag and risk level.
 */
using Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.AgentService.Models.Redis
{
    public class RedisAgentDto
    {
        public Guid Id { get; set; }
        public DateTime CreationTime { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public DateTime ModificationTime { get; set; }
        /// <summary>
        /// Mapping matches members by name, so renaming this or any other property here without the
        /// same change on Agent leaves it unfilled in both directions.
        /// </summary>
        public Guid? ModifedByUserId { get; set; }
        public Guid DeviceId { get; set; }
        public DeviceDto Device { get; set; }
        public AgentType Type { get; set; }
        public AgentState State { get; set; }
        public bool IsWebProtectionEnabled { get; set; }
        public bool IsPersonalFirewallActive { get; set; }
        public bool IsEmailProtectionEnabled { get; set; }
        public bool NotificationState { get; set; }
        public bool IsExternalDriveManagementAllowed { get; set; }
        public bool IsSystemTrayDisabled { get; set; }
        public DateTime LastSeenTime { get; set; }
        public long? HostAddress { get; set; }
        /// <summary>
        /// Nullable flags can carry no value as well as true or false.
        /// </summary>
        public bool? IsSsnLockEnable { get; set; }
        public bool? IsHaveLicense { get; set; }
        public string AntivirusEngineVersion { get; set; }
        public string AntivirusDatabaseVersion { get; set; }
        public string GbsDatabaseVersion { get; set; }
        public string PesDatabaseVersion { get; set; }
        public string UasDatabaseVersion { get; set; }
        public bool IsUpdateSyncInProgress { get; set; }
        public RiskLevel RiskLevel { get; set; }
        public bool IsRealtimeProtectionEnabled { get; set; }
    }
}
