/*
 * Shapes a MimeTypes entity for clients. The AutoMapper profile copies members with matching names
 * and fills UserName from the creating user.
 */
using System;
using AutoMapper;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class MimeTypesDto
{
    public Guid Id { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public string MimeType { get; set; }
    public string UserName { get; set; }
}

public class MimeTypesDtoProfile : Profile
{
    public MimeTypesDtoProfile()
    {
        // UserName becomes empty when CreatedByUser is null and is the creator's name otherwise.
        CreateMap<MimeTypes, MimeTypesDto>()
            .ForMember(x => x.UserName, prop => prop.MapFrom(o => o.CreatedByUser != null ? o.CreatedByUser.Name : string.Empty));
    }
}
