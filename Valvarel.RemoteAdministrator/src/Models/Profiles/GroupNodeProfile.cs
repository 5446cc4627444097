using AutoMapper;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.Profiles;

public class GroupNodeProfile : Profile
{
    public GroupNodeProfile()
     {
         // Any group type other than Normal, including types added later, maps to
         // GroupEnumeration.Dynamic for IsDynamic.
         CreateMap<Group, GroupNode>()
             .ForMember(x => x.IsDynamic, opt =>
                 opt.MapFrom(o => o.Type == GroupType.Normal ? GroupEnumeration.Static : GroupEnumeration.Dynamic));
     }
}
