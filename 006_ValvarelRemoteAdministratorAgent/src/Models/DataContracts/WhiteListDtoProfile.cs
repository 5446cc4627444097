using AutoMapper;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;

/// <summary>
/// Maps whitelist entries both ways, so property names must stay matched on both types.
/// </summary>
public class WhiteListDtoProfile : Profile
{
    public WhiteListDtoProfile()
    {
        CreateMap<WhiteListDatum, WhiteListDatumDto>();
        CreateMap<WhiteListDatumDto, WhiteListDatum>();
    }
}
