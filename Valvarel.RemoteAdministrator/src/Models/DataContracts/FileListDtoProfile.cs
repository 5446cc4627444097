/*
 * Registers the AutoMapper map from FileWhitelistEntry to FilelistDto. UserName falls back to an
 * empty string when no user is attached. The two assignment counts are the sizes of the entry's
 * listed device and group collections.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using System.Linq;


namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class FileListDtoProfile : Profile
    {
        public FileListDtoProfile()
        {
            CreateMap<FileWhitelistEntry, FilelistDto>()
                .ForMember(x => x.UserName, prop => prop.MapFrom(x => x.User != null ? x.User.Name : string.Empty))
                .ForMember(x => x.AssignedDevices, prop => prop.MapFrom(x => x.ListedDevices.Count))
                .ForMember(x => x.AssignedGroups, prop => prop.MapFrom(x => x.ListedGroups.Count));
        }
    }
}
