/*
 * Registers name-matched AutoMapper maps both ways between Agent and RedisAgentDto, so a record
 * can round-trip through the DTO.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.AgentService.Models.Redis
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
