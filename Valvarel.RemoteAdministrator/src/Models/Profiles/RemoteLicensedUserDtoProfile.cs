/*
 * Registers a one-way map from CheckUpdateDto to RemoteLicensedUserDto, copying members whose
 * names match.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.Profiles;

public class RemoteLicensedUserDtoProfile : Profile
{
    public RemoteLicensedUserDtoProfile()
    {
        CreateMap<CheckUpdateDto, RemoteLicensedUserDto>();
    }
}
