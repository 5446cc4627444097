/*
 * Tracked lookup row holding one MIME type string. The constructor sets only a new Id, so both
 * timestamps stay at default(DateTime) until assigned.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class MimeTypes : ITrackableEntity
    {
        public MimeTypes()
        {
            Id = Guid.NewGuid();
        }

        public Guid Id { get; set; }

        public DateTime CreationTime { get; set; }

        public Guid? CreatedByUserId { get; set; }

        public virtual User CreatedByUser { get; set; }

        public DateTime ModificationTime { get; set; }

        public Guid? ModifedByUserId { get; set; }

        public string MimeType { get; set; }
    }
}
