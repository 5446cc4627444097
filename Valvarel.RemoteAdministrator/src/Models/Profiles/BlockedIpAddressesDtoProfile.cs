using AutoMapper;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.Profiles;

public class BlockedIpAddressesDtoProfile : Profile
{
    public BlockedIpAddressesDtoProfile()
    {
        CreateMap<BlockedIpAddress, BlockedIpAddressesDto>();
    }
}
