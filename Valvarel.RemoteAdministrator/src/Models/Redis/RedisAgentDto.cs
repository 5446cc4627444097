/*
 * Flat copy of an agent's state: identity and audit fields, the owning device, protection and tray
 * flags, engine and database version strings, update status and risk level. RedisAgentDtoProfile
 * maps it to and from Agent by convention only, so renaming a property here stops it from being
 * copied unless the Agent member is renamed to match.
 */
using System;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.Redis
{
    public class RedisAgentDto
    {
        public Guid Id { get; set; }
        public DateTime CreationTime { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public DateTime ModificationTime { get; set; }
        /// <summary>
        /// AutoMapper pairs this property with an Agent member only by identical name, so its
        /// spelling must match Agent's exactly.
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
        public bool? IsSsnLockEnable { get; set; }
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
