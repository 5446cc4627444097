/*
 * Builds AgentScheduledTaskDto from a ScheduledTask, taking each field from the first entry of
 * ScheduledTaskProperties and falling back to fixed defaults when that collection is empty.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class AgentScheduledTaskDtoProfile : Profile
    {
        public AgentScheduledTaskDtoProfile()
        {
            // Each member enumerates the properties separately and keeps only the first entry;
            // further entries are ignored.
            CreateMap<ScheduledTask, AgentScheduledTaskDto>()
                .ForMember(x => x.ScheduledTaskId, o => o.MapFrom(s => s.Id))
                .ForMember(x => x.TaskType, o => o.MapFrom(
                            s => s.ScheduledTaskProperties.Any() ? s.ScheduledTaskProperties.Select(y => y.TaskType).FirstOrDefault() : (AgentTaskType)0))
                .ForMember(x => x.EventType, o => o.MapFrom(
                            s => s.ScheduledTaskProperties.Any() ? s.ScheduledTaskProperties.Select(y => y.EventType).FirstOrDefault() : (ScheduledEventType)0))
                .ForMember(x => x.StartDate, o => o.MapFrom(
                            s => s.ScheduledTaskProperties.Any() ? s.ScheduledTaskProperties.Select(y => y.StartDate).FirstOrDefault() : DateTime.Now))
                .ForMember(x => x.EndDate, o => o.MapFrom(
                            s => s.ScheduledTaskProperties.Any() ? s.ScheduledTaskProperties.Select(y => y.EndDate).FirstOrDefault() : DateTime.Now.AddYears(1)))
                .ForMember(x => x.IsEnd, o => o.MapFrom(
                            s => s.ScheduledTaskProperties.Any() ? s.ScheduledTaskProperties.Select(y => y.IsEnd).FirstOrDefault() : false))
                .ForMember(x => x.IsActive, o => o.MapFrom(s => s.IsActive))
                .ForMember(x => x.Arguments, o => o.MapFrom(
                            s => s.ScheduledTaskProperties.Any() ? s.ScheduledTaskProperties.Select(y => y.Arguments).FirstOrDefault() : string.Empty));
        }
    }
}
