/*
 * Registers an AutoMapper map that flattens an ExcludePathAndExtension entity into
 * ExcludedItemDto. The device and group lists become counts, and the creating user becomes a name
 * and an admin flag.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.Profiles
{
    public class ExcludedItemProfile : Profile
    {
        public ExcludedItemProfile()
        {
            // With no CreatedByUser, UserName is empty and CreatedByUserIsAdmin is false;
            // otherwise the flag is true only for the Administrator role.
            CreateMap<ExcludePathAndExtension, ExcludedItemDto>()
                .ForMember(x => x.Value, opt => opt.MapFrom(o => o.ExcludeName))
                .ForMember(x => x.AssignedDevices, opt => opt.MapFrom(o => o.ListedDevices.Count))
                .ForMember(x => x.AssignedGroups, opt => opt.MapFrom(o => o.ListedGroups.Count))
                .ForMember(x => x.UserName, opt => opt.MapFrom(o => o.CreatedByUser != null ? o.CreatedByUser.Name : string.Empty))
                .ForMember(x => x.CreatedByUserIsAdmin, opt => opt.MapFrom(o => o.CreatedByUser != null ? o.CreatedByUser.Role == UserRole.Administrator ? true : false : false));
        }
    }
}
