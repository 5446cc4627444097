/*
 * Tracked configuration for one NotificationType: message, severity, timing counters, mail fields
 * and the UserNotification rows linked to it. A new instance starts active and Informational, with
 * Day 1, NumberOfEvents 1 and Minutes 15.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class NotificationSetting : ITrackableEntity
    {
        public Guid Id { get; set; }

        public DateTime CreationTime { get; set; }

        public Guid? CreatedByUserId { get; set; }

        public virtual User CreatedByUser { get; set; }

        public DateTime ModificationTime { get; set; }

        public Guid? ModifedByUserId { get; set; }

        public NotificationType Type { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Stored as one string; its format is left to the code that reads it.
        /// </summary>
        public string PercentageRatioArguments { get; set; }

        public bool IsActive { get; set; } = true;

        public SeverityType SeverityType { get; set; } = SeverityType.Informational;

        public NotificationSettingsFlag NotificationSettingsFlag { get; set; }

        public int Day { get; set; } = 1;

        public int NumberOfEvents { get; set; } = 1;

        public int Minutes { get; set; } = 15;

        /// <summary>
        /// The recipient fields are single strings here, unlike the List&lt;string&gt; CC and BCC
        /// fields in ReceiverInformation.
        /// </summary>
        public string MailTo { get; set; }

        public string CcList { get; set; }

        public string BccList { get; set; }

        public string MailSubject { get; set; }

        public string MailContent { get; set; }
        public NotificationTagType NotificationTagType { get; set; }
        
        /// <summary>
        /// Starts as an empty list, so callers can add items without a null check.
        /// </summary>
        public ICollection<UserNotification> UserNotificaitons { get; set; } = new List<UserNotification>();
    }
}
