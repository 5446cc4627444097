/*
 * Shapes a User entity for notification recipient lists. The profile copies members with matching
 * names and renames two: Role feeds UserRole, and HostAddressIpAddress feeds LastLoginHostAddress.
 */
using AutoMapper;
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class NotificationForUserDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public UserRole UserRole { get; set; }
    public string LastLoginHostAddress { get; set; }
    public DateTime LastLoginTime { get; set; }
    public ResellerType ResellerType { get; set; }
}

public class NotificationForUserDtoProfile : Profile
{
    public NotificationForUserDtoProfile()
    {
        CreateMap<User, NotificationForUserDto>()
            .ForMember(x => x.UserRole, opt => opt.MapFrom(o => o.Role))
            .ForMember(x => x.LastLoginHostAddress, prop => prop.MapFrom(o => o.HostAddressIpAddress));
    }
}
