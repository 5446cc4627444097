/*
 * Maps a file scan log entry to a quarantine DTO, adding the threat name and the device's id and
 * name from linked objects.
 */
using System;
using AutoMapper;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.Profiles;

public class QuarantineProfile : Profile
{
    public QuarantineProfile()
    {
        // Each missing link has a fallback: no Threat gives an empty ThreatName, no Agent gives
        // Guid.Empty and an empty DeviceName, and an Agent without a Device gives an empty name.
        CreateMap<FileScanLogEntry, QuarantineDto>()
            .ForMember(x => x.ThreatName, opt => opt.MapFrom(o => o.Threat != null ? o.Threat.Name : string.Empty))
            .ForMember(x => x.DeviceId, opt => opt.MapFrom(o => o.Agent != null ? o.Agent.DeviceId : Guid.Empty))
            .ForMember(x => x.DeviceName, opt => opt.MapFrom(o => o.Agent != null ? o.Agent.Device != null ? o.Agent.Device.Name : string.Empty : string.Empty));
    }
}
