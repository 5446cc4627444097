/*
 * Carries a notification setting between callers and the NotificationSetting entity, with
 * AutoMapper copying members in both directions. The length limits on the text fields are enforced
 * only when DataAnnotations validation runs on an instance, such as during model binding; the
 * mapping itself does not check them.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class NotificationSettingDto
    {
        public Guid Id { get; set; }

        public NotificationType Type { get; set; }

        /// <summary>
        /// StringLength limits only the length, so a null value passes validation, and all of these
        /// string properties are nullable.
        /// </summary>
        [StringLength(2000, ErrorMessage = "Notification Setting Message must be max 2000 characters.")]
        public string? Message { get; set; }

        [StringLength(2000, ErrorMessage = "Notification Setting PercentageRatioArguments must be max 2000 characters.")]
        public string? PercentageRatioArguments { get; set; }

        public SeverityType SeverityType { get; set; } = SeverityType.None;

        public NotificationSettingsFlag NotificationSettingsFlag { get; set; }

        public Guid UserId { get; set; }

        [StringLength(2000, ErrorMessage = "Notification Setting MailTo must be max 2000 characters.")]
        public string? MailTo { get; set; }

        [StringLength(2000, ErrorMessage = "Notification Setting CcList must be max 2000 characters.")]
        public string? CcList { get; set; }

        [StringLength(2000, ErrorMessage = "Notification Setting BccList must be max 2000 characters.")]
        public string? BccList { get; set; }

        [StringLength(2000, ErrorMessage = "Notification Setting MailSubject must be max 2000 characters.")]
        public string? MailSubject { get; set; }

        /// <summary>
        /// MailContent allows 50000 characters, while every other text field here stops at 2000.
        /// </summary>
        [StringLength(50000, ErrorMessage = "Notification Setting MailContent must be max 50000 characters.")]
        public string? MailContent { get; set; }

        public NotificationTagType NotificationTagType { get; set; }

        /// <summary>
        /// Day, NumberOfEvents and Minutes start at 1, 1 and 15, which is what a deserialized
        /// payload that omits them keeps.
        /// </summary>
        public int Day { get; set; } = 1;

        public int NumberOfEvents { get; set; } = 1;

        public int Minutes { get; set; } = 15;

        public List<Guid> SelectedUsers { get; set; } = new List<Guid>();

        public class NotificationCommonDtoProfile : Profile
        {
            public NotificationCommonDtoProfile()
            {
                // No member rules are given in either direction, so only members that AutoMapper
                // can match by name are copied.
                CreateMap<NotificationSettingDto, NotificationSetting>();

                CreateMap<NotificationSetting, NotificationSettingDto>();
            }
        }
    }
}
