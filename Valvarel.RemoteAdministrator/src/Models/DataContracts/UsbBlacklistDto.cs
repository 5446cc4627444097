/*
 * Presents a blocked external media entry, identified by serial number, vendor and model, together
 * with its owning user. The profile copies the other members from MediaBlacklistEntry by matching
 * names.
 */
using System;
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class UsbBlacklistDto
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string UserName { get; set; }
        public string Description { get; set; }
        public ExternalMediaControlType ControlType { get; set; }
        public string SerialNumber { get; set; }
        public string Vendor { get; set; }
        public string Model { get; set; }
    }

    public class UsbBlacklistDtoProfile : Profile
    {
        public UsbBlacklistDtoProfile()
        {
            // A missing or deleted user is hidden. For example, an entry whose User has IsDeleted
            // true maps to an empty UserName and Guid.Empty as UserId, just like an entry with no
            // user.
            CreateMap<MediaBlacklistEntry, UsbBlacklistDto>()
                .ForMember(x => x.UserName, prop =>
                    prop.MapFrom(o => o.User != null && !o.User.IsDeleted ? o.User.Name : string.Empty))
                .ForMember(x => x.UserId, prop =>
                    prop.MapFrom(o => o.User != null && !o.User.IsDeleted ? o.User.Id : Guid.Empty));
        }
    }
}
