namespace Valvarel.RemoteAdministrator.Models;

/// <summary>
/// Join row between a device and an exclusion; both foreign keys are required, unlike the nullable
/// ids of the black and white entries.
/// </summary>
public class DeviceExcludedItemEntry : ITrackableEntity
{
    #region Common Fields
    public DateTime CreationTime { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime ModificationTime { get; set; }
    public Guid? ModifedByUserId { get; set; }

    #endregion

    #region Entity Relations

    /// <summary>
    /// Primary key field.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// DeviceId that used to know the agents.
    /// </summary>
    public Guid DeviceId { get; set; }

    public virtual Device Device { get; set; }


    /// <summary>
    /// ExcludedItems entry's Primary key field.
    /// </summary>
    public Guid ExcludePathAndExtensionId { get; set; }
    /// <summary>
    /// Deleting the exclusion must also remove or detach these rows, because the key cannot be
    /// null.
    /// </summary>
    public virtual ExcludePathAndExtension ExcludePathAndExtension { get; set; }

    #endregion

}
