/*
 * Shapes a MediaTypes entity for clients. The AutoMapper profile copies members with matching
 * names and fills UserName from the creating user.
 */
using System;
using AutoMapper;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class MediaTypesDto
{
	public Guid Id { get; set; }
	public Guid? CreatedByUserId { get; set; }
	public Guid ClassId { get; set; }
	public string MediaName { get; set; }
	public string UserName { get; set; }
}

public class MediaTypesDtoProfile : Profile
{
    public MediaTypesDtoProfile()
    {
        // UserName becomes empty when CreatedByUser is null and is the creator's name otherwise.
        CreateMap<MediaTypes, MediaTypesDto>()
            .ForMember(x => x.UserName, prop => prop.MapFrom(o => o.CreatedByUser != null ? o.CreatedByUser.Name : string.Empty));
    }
}
