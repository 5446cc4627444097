/*
 * Defines one file whitelist entry by pattern, fingerprint and size, with a description, disabled
 * flag and owning user; DeviceBlackAndWhiteEntry and GroupBlackAndWhiteEntry rows assign it to
 * devices and groups.
 */
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models;

public class FileWhitelistEntry : ITrackableEntity
{
    public Guid Id { get; set; }

    #region Common Fields

    public DateTime CreationTime { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime ModificationTime { get; set; }
    public Guid? ModifedByUserId { get; set; }

    #region Entity Fields

    public bool IsDisabled { get; set; }
    /// <summary>
    /// UserId is separate from CreatedByUserId; both are nullable.
    /// </summary>
    public Guid? UserId { get; set; }
    public virtual User User { get; set; }

    #endregion

    #endregion

    public string Description { get; set; }
    public string Pattern { get; set; }

    public string Fingerprint { get; set; }

    public long Size { get; set; }

    public virtual ICollection<DeviceBlackAndWhiteEntry> ListedDevices { get; set; }

    public virtual ICollection<GroupBlackAndWhiteEntry> ListedGroups { get; set; }
}
