/*
 * Registers a one-way map from StorageDisk to StorageDiskDto, with members matched by name.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.Profiles;

public class StorageDiskDtoProfile : Profile
{
    public StorageDiskDtoProfile()
    {
        CreateMap<StorageDisk, StorageDiskDto>();
    }
}
