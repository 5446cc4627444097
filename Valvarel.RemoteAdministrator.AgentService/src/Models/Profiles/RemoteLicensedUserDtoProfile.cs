/*
 * Registers an AutoMapper map from CheckUpdateDto to RemoteLicensedUserDto that copies only
 * members whose names match.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.AgentService.Models.Profiles
{
    public class RemoteLicensedUserDtoProfile:Profile
    {
        public RemoteLicensedUserDtoProfile()
        {
            CreateMap<CheckUpdateDto, RemoteLicensedUserDto>();
                
        }
    }
}
