/*
 * Defines one exclusion as a name and a type string, with a disabled flag and audit fields;
 * DeviceExcludedItemEntry and GroupExcludedItemEntry rows assign it to devices and groups through
 * the two collections.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class ExcludePathAndExtension : ITrackableEntity
{
    #region Common Fields

    public DateTime CreationTime { get; set; }
    public Guid? CreatedByUserId { get; set; }
    /// <summary>
    /// Navigation to the creating user, paired with CreatedByUserId.
    /// </summary>
    public virtual User CreatedByUser { get; set; }
    public DateTime ModificationTime { get; set; }
    public Guid? ModifedByUserId { get; set; }

    #endregion

    #region Entity Relations

    /// <summary>
    /// Primary key field.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// ExcludePathAndExtension path
    /// </summary>
    public string ExcludeName { get; set; }

    /// <summary>
    /// ExcludePathAndExtension type
    /// </summary>
    public string ExcludeType { get; set; }
    /// <summary>
    /// Lets an exclusion be kept but switched off without deleting its device and group links.
    /// </summary>
    public bool IsDisabled { get; set; }
    
    public virtual ICollection<DeviceExcludedItemEntry> ListedDevices { get; set; }

    public virtual ICollection<GroupExcludedItemEntry> ListedGroups { get; set; }

    #endregion

}
