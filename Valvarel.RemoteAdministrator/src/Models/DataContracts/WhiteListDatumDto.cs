/*
 * A whitelist entry view with an int Id, a removal flag and an agent Guid. Its profile maps both
 * ways with WhiteListDatum, matching members by name.
 */
using AutoMapper;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class WhiteListDatumDto
{
    public int Id { get; set; }

    public DateTime CreationTime { get; set; }

    public string FileName { get; set; }

    public long Size { get; set; }

    public WhiteListAddingType WayOfAdding { get; set; }

    public bool IsRemoved { get; set; }

    public Guid AgentId { get; set; }
}

public class WhiteListDtoProfile : Profile
{
    public WhiteListDtoProfile()
    {
        CreateMap<WhiteListDatum, WhiteListDatumDto>();
        // The reverse map lets edited DTOs be turned back into WhiteListDatum objects.
        CreateMap<WhiteListDatumDto, WhiteListDatum>();
    }
}
