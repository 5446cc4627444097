/*
 * Defines one IoC entry, typed by IoCType, with a pattern, fingerprint, size, URL, file path and
 * process; DeviceBlackAndWhiteEntry and GroupBlackAndWhiteEntry rows assign it to devices and
 * groups.
 */
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models;

public class IoCListItem : ITrackableEntity
{
    public Guid Id { get; set; }

    #region Common Fields

    public DateTime CreationTime { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime ModificationTime { get; set; }
    public Guid? ModifedByUserId { get; set; }

    #endregion

    #region Entity Fields

    /// <summary>
    /// A disabled entry keeps its device and group links; its owner UserId is separate from
    /// CreatedByUserId.
    /// </summary>
    public bool IsDisabled { get; set; }
    public Guid? UserId { get; set; }
    public virtual User User { get; set; }

    #endregion

    public string Description { get; set; }

    public IoCType IoCType { get; set; }

    public string Pattern { get; set; }

    public string Fingerprint { get; set; }

    public long Size { get; set; }

    public string Url { get; set; }

    public string FilePath { get; set; }

    public string Process { get; set; }

    public virtual ICollection<DeviceBlackAndWhiteEntry> ListedDevices { get; set; }

    public virtual ICollection<GroupBlackAndWhiteEntry> ListedGroups { get; set; }
}
