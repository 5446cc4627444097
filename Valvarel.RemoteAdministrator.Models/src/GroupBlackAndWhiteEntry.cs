/*
 * Links one group to a list item (an IoC entry, a file whitelist entry or a URL whitelist entry)
 * through nullable foreign keys, matching DeviceBlackAndWhiteEntry for groups.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class GroupBlackAndWhiteEntry : ITrackableEntity
{
    /// <summary>
    /// The initialiser runs for both constructors, so every instance gets a fresh Id before any
    /// save.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public GroupBlackAndWhiteEntry()
    {
    }

    /// <summary>
    /// Sets the group, the three optional item ids and userId as creator, and stamps both times
    /// from separate UtcNow reads; ModifedByUserId stays null.
    /// </summary>
    public GroupBlackAndWhiteEntry(Guid groupId, Guid userId, Guid? iocListItemId, Guid? fileWhitelistEntryId,
        Guid? urlWhitelistEntryId)
    {
        CreationTime = DateTime.UtcNow;
        ModificationTime = DateTime.UtcNow;

        GroupId = groupId;
        IoCListItemId = iocListItemId;
        FileWhitelistEntryId = fileWhitelistEntryId;
        UrlWhitelistEntryId = urlWhitelistEntryId;

        CreatedByUserId = userId;
    }

    #region Common Fields

    public DateTime CreationTime { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime ModificationTime { get; set; }
    public Guid? ModifedByUserId { get; set; }

    #endregion

    #region Entity Relation Fields

    /// <summary>
    ///     GroupId that used to know the agents.
    /// </summary>
    public Guid GroupId { get; set; }

    public virtual Group Group { get; set; }

    public Guid? FileWhitelistEntryId { get; set; }
    public Guid? UrlWhitelistEntryId { get; set; }

    public Guid? IoCListItemId { get; set; }

    public virtual IoCListItem IoCListItem { get; set; }
    public virtual FileWhitelistEntry FileWhitelistEntry { get; set; }
    public virtual UrlWhitelistEntry UrlWhitelistEntry { get; set; }

    #endregion
}
