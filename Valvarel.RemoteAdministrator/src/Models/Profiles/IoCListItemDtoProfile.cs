/*
 * Maps an IoC list item to its DTO, turning the owning user and the listed devices and groups into
 * a name and two counts.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.Profiles;

public class IoCListItemDtoProfile : Profile
{
    public IoCListItemDtoProfile()
    {
        // A null User gives an empty UserName instead of a null dereference; only the collection
        // sizes are kept, so two listed devices give SelectedDevices = 2.
        CreateMap<IoCListItem, IoCListItemDto>()
            .ForMember(x => x.UserName, 
                prop => prop.MapFrom(x => x.User != null ? x.User.Name : string.Empty))
            .ForMember(x => x.SelectedDevices, 
                prop => prop.MapFrom(x => x.ListedDevices.Count))
            .ForMember(x => x.SelectedGroups, 
                prop => prop.MapFrom(x => x.ListedGroups.Count));
    }
}
