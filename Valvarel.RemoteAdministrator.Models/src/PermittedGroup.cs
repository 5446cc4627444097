/*
 * Tracked grant linking a User to a Group. It has an empty constructor and one that stamps a new
 * Id and a UTC CreationTime and records the granting user.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class PermittedGroup : ITrackableEntity
    {
        public PermittedGroup() { }
        /// <summary>
        /// createdUserId may be null. ModificationTime and ModifedByUserId stay at their defaults.
        /// </summary>
        public PermittedGroup(Guid userId, Guid? createdUserId, Guid groupId)
        {
            CreationTime = DateTime.UtcNow;
            Id = Guid.NewGuid();
            UserId = userId;
            CreatedByUserId = createdUserId;
            GroupId = groupId;
        }

        public Guid GroupId { get; set; }
        public virtual Group Group { get; set; }

        public Guid UserId { get; set; }
        public virtual User User { get; set; }

        public DateTime CreationTime { get; set; }

        public Guid? CreatedByUserId { get; set; }

        public DateTime ModificationTime { get; set; }

        public Guid? ModifedByUserId { get; set; }

        public Guid Id { get; set; }
    }
}
