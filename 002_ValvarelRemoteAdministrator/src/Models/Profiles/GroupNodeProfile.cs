using AutoMapper;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.Profiles;

public class GroupNodeProfile : Profile
{
    public GroupNodeProfile()
     {
         // Any group type other than Static, including types added later, maps to
         // GroupEnumeration.True for IsDynamic.
         CreateMap<Group, GroupNode>()
             .ForMember(x => x.IsDynamic, opt =>
                 opt.MapFrom(o => o.Type == GroupType.Static ? GroupEnumeration.False : GroupEnumeration.True));
     }
}
