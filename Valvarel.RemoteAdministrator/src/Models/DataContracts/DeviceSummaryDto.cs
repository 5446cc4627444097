/*
 * Pairs a device's Id and Name, and registers an AutoMapper map from Device that fills both by
 * name matching.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;
    public class DeviceSummaryDto
{
    public Guid Id { get; set; }

    public string Name { get; set; }
}

public class DeviceSummaryDtoProfile : Profile
{
    public DeviceSummaryDtoProfile()
    {
        CreateMap<Device, DeviceSummaryDto>();
    }
}
