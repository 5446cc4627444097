/*
 * Flattens a Device into one row of an infected-devices listing. AutoMapper copies most members by
 * name, takes the group's name from the device's Group, and sets ThreatCount from
 * DevicesHelper.ThreatCount applied to the device's Agents.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class InfectedDevicesDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string DeviceGroup { get; set; }
        public string HostAddress { get; set; }
        public string PlatformName { get; set; }
        public DeviceArchitecture Architecture { get; set; }
        public DateTime LastSeenTime { get; set; }
        public long ThreatCount { get; set; }
    }

    public class InfectedDevicesDtoProfile : Profile
    {
        public InfectedDevicesDtoProfile()
        {
            CreateMap<Models.Device, InfectedDevicesDto>()
                .ForMember(x => x.HostAddress, opt => opt.MapFrom(o => o.OldHostAddress))
                .ForMember(x => x.DeviceGroup, opt => opt.MapFrom(o => o.Group.Name))
                .ForMember(x => x.ThreatCount, opt => opt.MapFrom(o => DevicesHelper.ThreatCount(o.Agents)));
        }
    }
}
