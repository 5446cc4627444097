/*
 * Registers a one-way AutoMapper map from NetworkAdapter to NetworkAdapterDto, matching members by
 * name.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.Profiles;

public class NetworkAdapterDtoProfile : Profile
{
    public NetworkAdapterDtoProfile()
    {
        CreateMap<NetworkAdapter, NetworkAdapterDto>();
    }
}
