/*
 * A reduced user view for policy use, with an AutoMapper profile that fills it from User by
 * matching member names.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class UserForPolicyDto
{
    public Guid Id { get; set; }

    public string UserName { get; set; }

    public string LdapServer { get; set; }

    public string DistinguishedName { get; set; }

    public bool IsLocalUser { get; set; }
}

public class UserForPolicyDtoProfile : Profile
{
    public UserForPolicyDtoProfile()
    {
        CreateMap<User, UserForPolicyDto>();
    }
}
