/*
 * Registers maps in both directions between License and LicenseDto, and between License and
 * RemoteAdminLicenseResponse.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using System.Linq;

namespace Valvarel.RemoteAdministrator.Models.Profiles;

public class LicenseDtoProfile : Profile
{
    public LicenseDtoProfile()
    {
        // Groups passes through an identity Select, and AutoMapper fills the DTO's Groups from
        // that sequence.
        CreateMap<License, LicenseDto>()
            .ForMember(x => x.Groups, prop => prop.MapFrom(x => x.Groups.Select(t => t)));

        CreateMap<LicenseDto, License>();

        CreateMap<License, RemoteAdminLicenseResponse>();

        CreateMap<RemoteAdminLicenseResponse, License>();
    }
}
