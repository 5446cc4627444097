/*
 * AutoMapper profile mapping Agent to RedisAgentDto and back purely by convention, so only
 * same-named members are copied.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models.Redis;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.Redis
{
    public class RedisAgentDtoProfile : Profile
    {
        public RedisAgentDtoProfile()
        {
            CreateMap<Agent, RedisAgentDto>();
            CreateMap<RedisAgentDto, Agent>();
        }
    }
}
