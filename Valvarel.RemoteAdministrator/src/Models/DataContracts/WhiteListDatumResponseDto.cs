/*
 * A smaller whitelist entry view with a Guid Id and without IsRemoved or AgentId. Its profile maps
 * it to and from WhiteListDatum.
 */
using AutoMapper;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class WhiteListDatumResponseDto
{
    public Guid Id { get; set; }

    public DateTime CreationTime { get; set; }

    public string FileName { get; set; }

    public long Size { get; set; }

    public WhiteListAddingType WayOfAdding { get; set; }
}

public class WhiteListDatumResponseDtoProfile : Profile
{
    public WhiteListDatumResponseDtoProfile()
    {
        CreateMap<WhiteListDatum, WhiteListDatumResponseDto>();
        // When this maps into a new WhiteListDatum, destination members absent here keep their
        // defaults.
        CreateMap<WhiteListDatumResponseDto, WhiteListDatum>();
    }
}
