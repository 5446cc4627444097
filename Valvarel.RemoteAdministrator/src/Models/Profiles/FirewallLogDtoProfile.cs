/*
 * Registers a one-way AutoMapper map from FirewallLog to FirewallLogDto.
 */
using AutoMapper;

namespace Valvarel.RemoteAdministrator.Models.Profiles
{
    public class FirewallLogDtoProfile : Profile
    {
        public FirewallLogDtoProfile()
        {
            // DeviceName comes through Agent.Device, and Protocol comes from PFRuleProtocolType.
            CreateMap<FirewallLog, DataContracts.FirewallLogDto>().ForMember(x => x.DeviceName, prop => prop.MapFrom(x => x.Agent.Device.Name)).ForMember(x => x.Protocol, prop => prop.MapFrom(x => x.PFRuleProtocolType));
        }
    }
}
