/*
 * Carries a device's id, group, name and host address as a flat data contract; the profile below
 * builds it from a Device.
 */
using System;
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class AffectedDeviceDto
{
    public Guid Id { get; set; }
    public Guid GroupId { get; set; }
    public string Name { get; set; }
    public string HostAddress { get; set; }
}

public class AffectedDeviceDtoProfile : Profile
{
    public AffectedDeviceDtoProfile()
    {
        // HostAddress is taken from HostAddressIpAddress; other members map by matching names.
        CreateMap<Device, AffectedDeviceDto>()
            .ForMember(x => x.HostAddress, o => o.MapFrom(s => s.HostAddressIpAddress));
    }
}
