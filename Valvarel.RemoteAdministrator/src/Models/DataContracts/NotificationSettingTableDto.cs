/*
 * Shapes a notification setting into a row for a table listing, mapped one way from the entity.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class NotificationSettingTableDto
    {
        public Guid Id { get; set; }

        public Guid? CreatedByUserId { get; set; }

        public DateTime ModificationTime { get; set; }

        public NotificationType Type { get; set; }

        public string? Message { get; set; }

        public bool Status { get; set; }

        public string UserName { get; set; }

        public class NotificationDtoProfile : Profile
        {
            public NotificationDtoProfile()
            {
                // Status takes its value from IsActive, and UserName falls back to an empty string
                // when CreatedByUser is null, so a setting with no creator shows a blank name
                // instead of failing.
                CreateMap<NotificationSetting, NotificationSettingTableDto>()
                    .ForMember(x => x.Status, opt => opt.MapFrom(p => p.IsActive))
                    .ForMember(x => x.UserName, opt => opt.MapFrom(p => p.CreatedByUser != null ? p.CreatedByUser.Name : string.Empty));
            }
        }
    }
}
