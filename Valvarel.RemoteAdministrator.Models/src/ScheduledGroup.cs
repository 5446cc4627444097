/*
 * Tracked join row assigning one Group to one ScheduledTask. Neither foreign key can be null,
 * though each is Guid.Empty until set.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class ScheduledGroup : ITrackableEntity
    {
        public Guid Id { get; set; }

        public DateTime CreationTime { get; set; }

        public Guid? CreatedByUserId { get; set; }

        public DateTime ModificationTime { get; set; }

        public Guid? ModifedByUserId { get; set; }

        public Guid GroupId { get; set; }

        public virtual Group Group { get; set; }

        public Guid ScheduledTaskId { get; set; }

        public virtual ScheduledTask ScheduledTask { get; set; }
    }
}
