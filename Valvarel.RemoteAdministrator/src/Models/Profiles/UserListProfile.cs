/*
 * Maps a user to a list row that adds a device count, the role and the last login host address.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using System.Linq;

namespace Valvarel.RemoteAdministrator.Models.Profiles;

public class UserListProfile : Profile
{
    public UserListProfile()
    {
        // An empty Devices gives 0 through the Any check and three devices give 3;
        // LastLoginHostAddress comes from HostAddressIpAddress.
        CreateMap<User, UserListDto>()
            .ForMember(x => x.RegisteredDevicesCount, opt => opt.MapFrom(o => o.Devices.Any() ? o.Devices.Count() : 0))
            .ForMember(x => x.UserRole, opt => opt.MapFrom(o => o.Role))
            .ForMember(x=>x.LastLoginHostAddress, prop => prop.MapFrom(o=>o.HostAddressIpAddress));
    }
}
