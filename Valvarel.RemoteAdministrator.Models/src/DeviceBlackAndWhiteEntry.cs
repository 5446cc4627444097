/*
 * Links one device to a list item (an IoC entry, a file whitelist entry or a URL whitelist entry)
 * through three nullable foreign keys, with creation and modification audit fields.
 */
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models;

public class DeviceBlackAndWhiteEntry : ITrackableEntity
{
    /// <summary>
    /// Leaves every property at its default, including both timestamps and the creator.
    /// </summary>
    public DeviceBlackAndWhiteEntry()
    {
    }

    /// <summary>
    /// Sets the device, the three optional item ids and userId as creator, and stamps both times in
    /// UTC; Id and ModifedByUserId are not set here.
    /// </summary>
    public DeviceBlackAndWhiteEntry(Guid deviceId, Guid userId, Guid? iocListItemId, Guid? fileWhitelistEntryId,
        Guid? urlWhitelistEntryId)
    {
        DeviceId = deviceId;

        IoCListItemId = iocListItemId;
        FileWhitelistEntryId = fileWhitelistEntryId;
        UrlWhitelistEntryId = urlWhitelistEntryId;

        // These are two separate DateTime.UtcNow reads, so CreationTime and ModificationTime can
        // differ by a few ticks.
        CreationTime = DateTime.UtcNow;
        ModificationTime = DateTime.UtcNow;
        CreatedByUserId = userId;
    }

    #region Common Fields

    public DateTime CreationTime { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime ModificationTime { get; set; }
    public Guid? ModifedByUserId { get; set; }

    #endregion

    #region Entity Relations

    /// <summary>
    ///     Primary key field.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    ///     DeviceId that used to know the agents.
    /// </summary>
    public Guid DeviceId { get; set; }

    public virtual Device Device { get; set; }

    /// <summary>
    ///     FileWhitelist entry's Primary key field.
    /// </summary>
    public Guid? FileWhitelistEntryId { get; set; }

    public Guid? UrlWhitelistEntryId { get; set; }
    public Guid? IoCListItemId { get; set; }

    public virtual IoCListItem IoCListItem { get; set; }
    public virtual FileWhitelistEntry FileWhitelistEntry { get; set; }
    public virtual UrlWhitelistEntry UrlWhitelistEntry { get; set; }

    #endregion
}
