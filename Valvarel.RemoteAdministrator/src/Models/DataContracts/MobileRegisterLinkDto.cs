/*
 * Describes a mobile device registration link: its creator, name, link text, target group, expiry
 * time and creator visibility flag. The AutoMapper profile maps both ways. The entity-to-DTO map
 * resolves the creator and group names, while the DTO-to-entity map copies only members with
 * matching names.
 */
using System;
using System.ComponentModel.DataAnnotations;
using AutoMapper;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class MobileRegisterLinkDto
{
    public Guid Id { get; set; }

    public Guid? CreatedByUserId { get; set; }

    [StringLength(maximumLength: 2000, ErrorMessage = "Mobile Register UserName must be max 2000 characters.")]
    public string UserName { get; set; }

    [StringLength(maximumLength: 2000, ErrorMessage = "Mobile Register Name must be max 2000 characters.")]
    public string Name { get; set; }

    [StringLength(maximumLength: 2000, ErrorMessage = "Mobile Register Link must be max 2000 characters.")]
    public string Link { get; set; }

    public Guid AssignedGroupId { get; set; }

    [StringLength(maximumLength: 2000, ErrorMessage = "Mobile Register AssignedGroupName must be max 2000 characters.")]
    public string AssignedGroupName { get; set; }

    public DateTime ExpirationTime { get; set; }

    public bool VisibilityOfCreatedByUser { get; set; }
}

public class MobileRegisterLinkDtoProfile : Profile
{
    public MobileRegisterLinkDtoProfile()
    {
        // UserName is empty when no creator is loaded. AssignedGroupName is the assigned group's
        // name when AssignedGroupId is set, and empty otherwise.
        CreateMap<MobileRegisterLink, MobileRegisterLinkDto>()
            .ForMember(x => x.UserName, prop => prop.MapFrom(o => o.CreatedByUser != null ? o.CreatedByUser.Name : string.Empty))
            .ForMember(x => x.AssignedGroupName, prop => prop.MapFrom(o => o.AssignedGroupId != null ? o.AssignedGroup.Name : string.Empty));
        
        // The reverse map has no custom rules, so entity members without a DTO member of the same
        // name are left unset by this mapping.
        CreateMap<MobileRegisterLinkDto, MobileRegisterLink>();
    }
}
