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
        // The agent's integer id is the entry's ClientId; the stored Guid id is the service's own.
        CreateMap<WhiteListDatumDto, WhiteListDatum>().ForMember(x => x.Id, o => o.Ignore());
    }
}
