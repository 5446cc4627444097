/*
 * AutoMapper profile mapping CLLog to CLLogDto and back purely by matching member names.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.Profiles
{
    public class CLLogDtoProfile : Profile
    {
        public CLLogDtoProfile()
        {
            CreateMap<CLLog, CLLogDto>();
            CreateMap<CLLogDto, CLLog>();
        }
    }
}
