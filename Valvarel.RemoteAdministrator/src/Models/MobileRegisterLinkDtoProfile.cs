/*
 * AutoMapper profile mapping MobileRegisterLink to its DTO and back. Going to the DTO, it flattens
 * the creating user's name and the assigned group's name into strings, using an empty string when
 * no creator or group id is set.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models
{
    public class MobileRegisterLinkDtoProfile : Profile
    {
        public MobileRegisterLinkDtoProfile()
        {
            CreateMap<MobileRegisterLink, MobileRegisterLinkDto>()
              .ForMember(x => x.UserName, prop => prop.MapFrom(o => o.CreatedByUser != null ? o.CreatedByUser.Name : string.Empty))
              .ForMember(x => x.AssignedGroupName, prop => prop.MapFrom(o => o.AssignedGroupId != null ? o.AssignedGroup.Name : string.Empty));
            CreateMap<MobileRegisterLinkDto, MobileRegisterLink>();
        }
    }
}
