/*
 * Tracked notification instance linked to one UserNotification. It keeps its arguments as a single
 * string, a read flag that starts false, and a license key. No constructor sets Id or timestamps.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class Notification : ITrackableEntity
    {
        public Guid Id { get; set; }

        public DateTime CreationTime { get; set; }

        public Guid? CreatedByUserId { get; set; }

        public virtual User CreatedByUser { get; set; }

        public DateTime ModificationTime { get; set; }

        public Guid? ModifedByUserId { get; set; }

        public Guid UserNotificationId { get; set; }

        public UserNotification UserNotification { get; set; }

        public string Arguments { get; set; }

        public bool IsRead { get; set; } = false;

        public string LicenseKey { get; set; }
    }
}
