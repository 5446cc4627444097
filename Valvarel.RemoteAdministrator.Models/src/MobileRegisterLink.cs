/*
 * Tracked registration link bound to one group. Construction assigns a new Id and a UTC
 * CreationTime.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class MobileRegisterLink : ITrackableEntity
    {
        public MobileRegisterLink()
        {
            Id = Guid.NewGuid();
            CreationTime = DateTime.UtcNow;
        }

        public Guid Id { get; set; }

        public DateTime CreationTime { get; set; }

        public Guid? CreatedByUserId { get; set; }

        public virtual User CreatedByUser { get; set; }

        public DateTime ModificationTime { get; set; }

        public Guid? ModifedByUserId { get; set; }

        public string Name { get; set; }

        public string Link { get; set; }

        /// <summary>
        /// A non-nullable Guid, so every link names a group; it stays Guid.Empty until set.
        /// </summary>
        public Guid AssignedGroupId { get; set; }

        public virtual Group AssignedGroup { get; set; }

        /// <summary>
        /// The constructor does not set this, so it starts at DateTime.MinValue.
        /// </summary>
        public DateTime ExpirationTime { get; set; }
    }
}
