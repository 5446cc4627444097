/*
 * Maps an IoC log entry to its DTO, taking DeviceName from the entry's agent's device and matching
 * other members by name.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.Profiles;

public class IoCLogDtoProfile : Profile
{
    public IoCLogDtoProfile()
    {
        CreateMap<IoCLog, IoCLogDto>()
            .ForMember(x => x.DeviceName, prop => prop.MapFrom(x => x.Agent.Device.Name)); 
    }
}
