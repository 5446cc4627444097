/*
 * Compact device summary with identity, platform, architecture, last-seen time, address and
 * status; its nested AutoMapper profile maps it from a Device.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using System;
using Valvarel.RemoteAdministrator.Helpers;


namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class DeviceMiniDto
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string PlatformName { get; set; }

        public DeviceArchitecture Architecture { get; set; }

        public DateTime LastSeenTime { get; set; }

        public string HostAddress { get; set; }

        public DeviceStatus Status { get; set; }


        public class DeviceMiniDtoProfile : Profile
        {
            public DeviceMiniDtoProfile()
            {
                // Status is computed from the device's agents by DevicesModelHelper.GetStatus, and
                // HostAddress comes from HostAddressIpAddress; the other members copy by matching
                // name.
                CreateMap<Device, DeviceMiniDto>().
                    ForMember(x => x.HostAddress, prop => prop.MapFrom(o => o.HostAddressIpAddress)).
                    ForMember(x => x.Status, prop => prop.MapFrom(o => DevicesModelHelper.GetStatus(o.Agents)));
            }
        }
    }
}
