/*
 * Tracked link row joining a User to a Device through nullable foreign keys. The empty constructor
 * leaves Id and both timestamps at their defaults.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class LocalUserDevice : ITrackableEntity
{
    public Guid Id { get; set; }

    public DateTime CreationTime { get; set; }

    public Guid? CreatedByUserId { get; set; }

    public DateTime ModificationTime { get; set; }

    public Guid? ModifedByUserId { get; set; }

    public Guid? UserId { get; set; }
    public virtual User User { get; set; }

    public Guid? DeviceId { get; set; }
    public virtual Device Device { get; set; }

    public LocalUserDevice()
    {
    }
}
