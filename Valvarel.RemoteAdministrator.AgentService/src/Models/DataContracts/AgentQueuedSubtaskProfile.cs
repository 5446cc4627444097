/*
 * Lets AutoMapper turn an AgentSubtask into an AgentQueuedSubtaskDto; members are matched by name
 * except Arguments, which goes through the same JSON parse the DTO's constructors use.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class AgentQueuedSubtaskProfile : Profile
    {
        public AgentQueuedSubtaskProfile()
        {
            CreateMap<AgentSubtask, AgentQueuedSubtaskDto>()
                .ForMember(d => d.Arguments, m => m.MapFrom(s => AgentQueuedSubtaskDto.MapArguments(s.Arguments)));
        }

    }
}
