/*
 * Registers AutoMapper maps in both directions between InternetActivityLog and its DTO, matching
 * members by name with no custom rules.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.Profiles;

public class InternetActivityLogDtoProfile : Profile
{
    public InternetActivityLogDtoProfile()
    { 
        CreateMap<InternetActivityLog, InternetActivityLogDto>();
        CreateMap<InternetActivityLogDto, InternetActivityLog>();
    }
}
