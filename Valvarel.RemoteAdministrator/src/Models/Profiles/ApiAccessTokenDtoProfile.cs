using AutoMapper;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.Profiles;

public class ApiAccessTokenDtoProfile : Profile
{
    public ApiAccessTokenDtoProfile()
    {
        CreateMap<ApiAccessToken, ApiAccessTokenDto>();
    }
}
