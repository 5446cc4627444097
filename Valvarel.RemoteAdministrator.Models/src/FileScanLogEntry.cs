namespace Valvarel.RemoteAdministrator.Models;

/// <summary>
/// One threat found on a file by an agent, optionally tied to a scan run.
/// </summary>
public class FileScanLogEntry : ITrackableEntity
{
    #region Common Fields

    public Guid Id { get; set; }
    public DateTime CreationTime { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime ModificationTime { get; set; }
    public Guid? ModifedByUserId { get; set; }

    #endregion

    #region Entity Relations

    /// <summary>
    /// AgentId is used to know the devices.
    /// </summary>
    public Guid AgentId { get; set; }

    public Agent Agent { get; set; }

    /// <summary>
    /// ThreatId is used to know the threat.
    /// </summary>
    public Guid ThreatId { get; set; }

    public Threat Threat { get; set; }

    /// <summary>
    /// Nullable so entries from a source without its own id can still be stored.
    /// </summary>
    public Guid? UniqueId { get; set; }
    /// <summary>
    /// ScanLogId is used to know the Scanlog threads.
    /// </summary>
    public Guid? ScanLogId { get; set; }

    /// <summary>
    /// ScanLogId is nullable, so a detection can exist outside any scan log.
    /// </summary>
    public virtual ScanLog ScanLog { get; set; }

    #endregion

    public DateTime DetectedAt { get; set; }
    public string Location { get; set; }
    public string Fingerprint { get; set; }
    public long Size { get; set; }
    public ScanAction Action { get; set; }
    public ScanResult Category { get; set; }
    /// <summary>
    /// Marks rows already forwarded to syslog so they are not sent again.
    /// </summary>
    public bool IsSentToSysLog { get; set; }
}
