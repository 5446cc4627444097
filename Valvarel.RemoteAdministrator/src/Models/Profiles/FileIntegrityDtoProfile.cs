/*
 * Registers AutoMapper maps in both directions between FileIntegrity and FileIntegrityDto.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.Profiles
{
    public class FileIntegrityDtoProfile : Profile
    {
        public FileIntegrityDtoProfile()
        {
            CreateMap<FileIntegrity, FileIntegrityDto>();
            // Members are matched by name, since neither map configures any.
            CreateMap<FileIntegrityDto, FileIntegrity>();
        }
    }
}
