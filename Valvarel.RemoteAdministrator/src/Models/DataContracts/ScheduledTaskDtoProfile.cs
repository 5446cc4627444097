/*
 * Defines how a ScheduledTask entity becomes a ScheduledTaskDto. The display fields are derived
 * rather than copied, and all other members match by name.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class ScheduledTaskDtoProfile : Profile
{
    public ScheduledTaskDtoProfile()
    {
        CreateMap<ScheduledTask, ScheduledTaskDto>()
            .ForMember(x => x.UserName, prop => prop.MapFrom(o => o.CreatedByUser == null ? string.Empty : o.CreatedByUser.Name))
            .ForMember(x => x.Properties, prop => prop.MapFrom(o => o.ScheduledTaskProperties.Select(prop => new ScheduledTaskPropertyDto(prop))))
            .ForMember(x => x.Status, prop => prop.MapFrom(o => ScheduledTaskHelper.GetScheduledTaskStatus(o)))
            .ForMember(x => x.AssignedDevices, prop => prop.MapFrom(x => x.ScheduledDevices.Count))
            .ForMember(x => x.AssignedGroups, prop => prop.MapFrom(x => x.ScheduledGroups.Count));
    }
}
