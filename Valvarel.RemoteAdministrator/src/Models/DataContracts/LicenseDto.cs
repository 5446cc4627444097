/*
 * Shapes a License entity for clients: key, name, creator, activation and expiry times, seat
 * counts, status and groups. The AutoMapper profile copies members with matching names and derives
 * UserName from the creating user.
 */
using Valvarel.RemoteAdministrator.Helpers;
using System;
using System.Collections.Generic;
using AutoMapper;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class LicenseDto
{
    public Guid Id { get; set; }

    public string LicenseKey { get; set; }

    public string Name { get; set; }

    public Guid? CreatedByUserId { get; set; }

    public string UserName { get; set; }

    public string Comment { get; set; }

    public DateTime? ActivateTime { get; set; }

    public DateTime? ExpireTime { get; set; }

    public long UserCount { get; set; }

    public long UsedLicenseCount { get; set; }

    public long AvailableLicenseCount { get; set; }

    public bool OfflineLicense { get; set; }

    public bool IsDisabled { get; set; }

    public LicenseStatus Status { get; set; }

    public ICollection<GroupDto> Groups { get; set; }
}

public class LicenseDtoProfile : Profile
{
    public LicenseDtoProfile()
    {
        // UserName is empty when no creator is loaded and null when the creator's name equals
        // GeneralVariables.DefaultRemoteAdmin. Otherwise it is the creator's name, so a creator
        // named "ops" maps to "ops".
        CreateMap<License, LicenseDto>()
            .ForMember(x => x.UserName, prop => prop.MapFrom(o => o.CreatedByUser != null ? o.CreatedByUser.Name == GeneralVariables.DefaultRemoteAdmin ? null : o.CreatedByUser.Name : string.Empty));
    }
}
