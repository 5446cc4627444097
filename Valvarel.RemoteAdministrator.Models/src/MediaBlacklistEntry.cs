/*
 * Tracked blacklist entry that identifies external media by serial number, vendor and model under
 * an ExternalMediaControlType, optionally tied to a User. It has no time window or permission
 * type.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class MediaBlacklistEntry : ITrackableEntity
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

    public MediaBlacklistEntry()
    {
    }
}
