/*
 * Tracked lookup row mapping a ClassId to a media name. The constructor fills only Id, so
 * CreationTime stays at default(DateTime) unless it is set elsewhere.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class MediaTypes : ITrackableEntity
    {
        public MediaTypes()
        {
            Id = Guid.NewGuid();
        }

        public Guid Id { get; set; }

        public DateTime CreationTime { get; set; }

        public Guid? CreatedByUserId { get; set; }

        public virtual User CreatedByUser { get; set; }

        public DateTime ModificationTime { get; set; }

        public Guid? ModifedByUserId { get; set; }

        public Guid ClassId { get; set; }

        public string MediaName { get; set; }
    }
}
