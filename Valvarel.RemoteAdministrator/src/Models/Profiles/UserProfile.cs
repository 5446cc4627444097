/*
 * Maps between User and UserDto in both directions, keeping some fields out of each direction.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using System.Linq;

namespace Valvarel.RemoteAdministrator.Models.Profiles;

public class UserProfile : Profile
{
    public UserProfile()
    {
        // Role is ignored, so a DTO never sets it on the User.
        CreateMap<UserDto, User>()
            .ForMember(d => d.Role, o => o.Ignore());

        // Password is ignored on the way out, and PermittedGroupIds holds each permitted group's
        // GroupId.
        CreateMap<User, UserDto>()
            .ForMember(d => d.Password, o => o.Ignore())
            .ForMember(d => d.PermittedGroupIds, o => o.MapFrom(s => s.PermittedGroups.Select(x=>x.GroupId)));
    }
}
