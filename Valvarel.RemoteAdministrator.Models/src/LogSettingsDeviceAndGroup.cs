/*
 * Tracked entity tying a log-settings entry to a Group, a Device, or both, through nullable keys.
 * The constructor assigns neither an Id nor timestamps.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class LogSettingsDeviceAndGroup : ITrackableEntity
{
    public Guid Id { get; set; }

    public DateTime CreationTime { get; set; }

    public Guid? CreatedByUserId { get; set; }

    public DateTime ModificationTime { get; set; }

    public Guid? ModifedByUserId { get; set; }

    public Guid? GroupId { get; set; }
    public virtual Group Group { get; set; }

    public Guid? DeviceId { get; set; }
    public virtual Device Device { get; set; }

    public LogSettingsDeviceAndGroup()
    {
    }
}
