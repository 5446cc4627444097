namespace Valvarel.RemoteAdministrator.Models;

/// <summary>
/// Join row between a group and an exclusion; both keys are required.
/// </summary>
public class GroupExcludedItemEntry : ITrackableEntity
{
    #region Common Fields
    public DateTime CreationTime { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime ModificationTime { get; set; }
    public Guid? ModifedByUserId { get; set; }

    #endregion

    #region Entity Relation Fields

    /// <summary>
    /// Primary key field.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// GroupId that used to know the agents.
    /// </summary>
    public Guid GroupId { get; set; }

    public virtual Group Group { get; set; }

    /// <summary>
    /// ExcludedItems entry's Primary key field.
    /// </summary>
    public Guid ExcludePathAndExtensionId { get; set; }
    public virtual ExcludePathAndExtension ExcludePathAndExtension { get; set; }

    #endregion

}
