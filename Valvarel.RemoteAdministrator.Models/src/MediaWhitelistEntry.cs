/*
 * Tracked whitelist entry that identifies external media the same way as MediaWhitelistEntry's
 * blacklist counterpart. It adds an optional weekly authorization window and a
 * UsbMediaPermissionType.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class MediaWhitelistEntry : ITrackableEntity
{
    public Guid Id { get; set; }

    public DateTime CreationTime { get; set; }

    public Guid? CreatedByUserId { get; set; }

    public DateTime ModificationTime { get; set; }

    public Guid? ModifedByUserId { get; set; }

    public Guid? UserId { get; set; }

    public virtual User User { get; set; }

    public string Description { get; set; }

    public ExternalMediaControlType ControlType { get; set; }

    public string SerialNumber { get; set; }

    public string Vendor { get; set; }

    public string Model { get; set; }

    /// <summary>
    /// The window fields below are plain values; nothing here ties them to this switch or to
    /// IsAllDay.
    /// </summary>
    public bool IsAuthorizationPeriodEnable { get; set; }

    public DayId SumOfDayIds { get; set; }

    public bool IsAllDay { get; set; }

    /// <summary>
    /// No range checks are declared on these four ints, so values outside 0–23 and 0–59, or an end
    /// before the start, are not rejected by this class.
    /// </summary>
    public int StartHour { get; set; }

    public int StartMinute { get; set; }

    public int EndHour { get; set; }

    public int EndMinute { get; set; }

    public UsbMediaPermissionType MediaPermissionType { get; set; }

    public MediaWhitelistEntry()
    {
    }
}
