/*
 * Tracked join row assigning one Device to one ScheduledTask. Neither foreign key can be null,
 * though each is Guid.Empty until set.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class ScheduledDevice : ITrackableEntity
    {
        public Guid Id { get; set; }

        public DateTime CreationTime { get; set; }

        public Guid? CreatedByUserId { get; set; }

        public DateTime ModificationTime { get; set; }

        public Guid? ModifedByUserId { get; set; }

        public Guid DeviceId { get; set; }

        public virtual Device Device { get; set; }

        public Guid ScheduledTaskId { get; set; }

        public virtual ScheduledTask ScheduledTask { get; set; }
    }
}
