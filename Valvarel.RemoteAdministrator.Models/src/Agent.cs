/*
 * Persists one agent installed on a device: its product type, state, protection switches,
 * signature versions and risk level, with links to its subtasks, scan logs and whitelist data. The
 * address is stored as a nullable long, and HostAddressIpAddress converts it to and from dotted
 * text without being mapped to a column.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Net;
using Valvarel.RemoteAdministrator.Extensions;

namespace Valvarel.RemoteAdministrator.Models;

public class Agent : ITrackableEntity
{
    /// <summary>
    /// Starts every navigation collection as an empty list, so code can add to a new agent's
    /// collections without null checks.
    /// </summary>
    public Agent()
    {
        Subtasks = new List<AgentSubtask>();
        UrlScanLogEntries = new List<UrlScanLogEntry>();
        FileScanLogEntries = new List<FileScanLogEntry>();
        ScanLogs = new List<ScanLog>();
        WhiteListData = new List<WhiteListDatum>();
    }
    public Guid Id { get; set; }
    public DateTime CreationTime { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime ModificationTime { get; set; }
    public Guid? ModifedByUserId { get; set; }

    public Guid DeviceId { get; set; }
    public Device Device { get; set; }

    public AgentType Type { get; set; }

    public AgentState State { get; set; }

    public bool IsWebProtectionEnabled { get; set; }
    public bool IsPersonalFirewallActive { get; set; }
    public bool IsAntivirusNeedToUpdate { get; set; }
    public bool IsEmailProtectionEnabled { get; set; }
    public bool NotificationState { get; set; }
    public bool IsExternalDriveManagementAllowed { get; set; }
    public bool IsSystemTrayDisabled { get; set; }

    public DateTime LastSeenTime { get; set; }

    public long? HostAddress { get; set; }

    public string Subnet { get; set; }

    public bool? IsSsnLockEnable { get; set; }

    public string AntivirusEngineVersion { get; set; }

    public string AntivirusDatabaseVersion { get; set; }

    public string GbsDatabaseVersion { get; set; }

    public string PesDatabaseVersion { get; set; }

    public string UasDatabaseVersion { get; set; }

    public bool IsUpdateSyncInProgress { get; set; }

    public bool IsHaveLicense { get; set; }

    public RiskLevel RiskLevel { get; set; }

    public bool IsRealtimeProtectionEnabled { get; set; }

    [NotMapped]
    public string HostAddressIpAddress { get => new IPAddress(HostAddress.GetValueOrDefault()).ReverseIp(); set => HostAddress =
        BitConverter.ToUInt32(IPAddress.Parse(value).GetAddressBytes().Reverse().ToArray(), 0); }

    public ICollection<AgentSubtask> Subtasks { get; set; }

    public ICollection<UrlScanLogEntry> UrlScanLogEntries { get; set; }
    public ICollection<FileScanLogEntry> FileScanLogEntries { get; set; }
    public ICollection<ScanLog> ScanLogs { get; set; }
    public ICollection<WhiteListDatum> WhiteListData { get; set; }
}
