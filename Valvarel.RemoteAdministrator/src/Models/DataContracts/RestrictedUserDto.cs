/*
 * Exposes a reduced view of a User, and its AutoMapper profile maps only from User to this DTO.
 */
using AutoMapper;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class RestrictedUserDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public bool Status { get; set; }
    public string LoginUserRestriction { get; set; }
    public bool IsDeleted { get; set; }

    #region Auto Mapper

    public class RestrictedUserProfile : Profile
    {
        public RestrictedUserProfile()
        {
            // Status is the inverse of IsDeleted, so a deleted user shows Status false; the other
            // members match by name.
            CreateMap<User, RestrictedUserDto>().ForMember(dest => dest.Status, prop => prop.MapFrom(o => !o.IsDeleted));
        }
    }

    #endregion
}
