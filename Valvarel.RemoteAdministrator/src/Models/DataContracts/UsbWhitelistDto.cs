/*
 * Presents an allowed external media entry with its owner's name and an optional authorization
 * period. The period is made of the days in SumOfDayIds, an all-day flag, and start and end times
 * in hours and minutes. The profile copies matching members from MediaWhitelistEntry.
 */
using System;
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class UsbWhitelistDto
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string UserName { get; set; }
        public string Description { get; set; }
        public string SerialNumber { get; set; }
        public string Vendor { get; set; }
        public string Model { get; set; }
        public ExternalMediaControlType ControlType { get; set; }
        public bool IsAuthorizationPeriodEnable { get; set; }
        public DayId SumOfDayIds { get; set; }
        public bool IsAllDay { get; set; }
        public int StartHour { get; set; }
        public int StartMinute { get; set; }
        public int EndHour { get; set; }
        public int EndMinute { get; set; }
    }

    public class UsbWhitelistDtoProfile : Profile
    {
        public UsbWhitelistDtoProfile()
        {
            // Unlike the blacklist map, this one does not check User.IsDeleted, so a deleted
            // user's name is still shown. An entry with no user gets an empty string.
            CreateMap<MediaWhitelistEntry, UsbWhitelistDto>()
                .ForMember(x => x.UserName, prop => prop.MapFrom(o => o.User != null ? o.User.Name : string.Empty));
        }
    }
}
