/*
 * Registers an AutoMapper map from DeviceUser to DeviceUserDto that uses only name matching.
 */
using AutoMapper;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class DeviceUserDtoProfile : Profile
    {
        public DeviceUserDtoProfile()
        {
            CreateMap<DeviceUser, DeviceUserDto>();
        }
    }
}
