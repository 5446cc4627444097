/*
 * Describes a device for listings with its name, group, platform, architecture, last-seen time,
 * address and agent app version. The nested AutoMapper profile fills it from a Device, matching
 * most members by name and deriving four of them.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Extensions;
using System;


namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class DeviceInstalledAppDto
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string NickName { get; set; }

        public Guid? GroupId { get; set; }

        public string DeviceGroup { get; set; }

        public string PlatformName { get; set; }

        public DeviceArchitecture Architecture { get; set; }

        public DateTime LastSeenTime { get; set; }

        public string HostAddress { get; set; }

        public string AppVersion { get; set; }

        public DevicePlatform Platform { get; set; }

        public class DeviceInstalledAppDtoProfile : Profile
        {
            public DeviceInstalledAppDtoProfile()
            {
                // DeviceGroup falls back to an empty string when the device has no group.
                // HostAddress here reads OldHostAddress, unlike the DeviceMiniDto mapping, which
                // uses HostAddressIpAddress.
                CreateMap<Device, DeviceInstalledAppDto>().
                    ForMember(x => x.DeviceGroup, prop => prop.MapFrom(o => o.Group != null ? o.Group.Name : string.Empty)).
                    ForMember(x => x.HostAddress, prop => prop.MapFrom(o => o.OldHostAddress)).
                    ForMember(x => x.AppVersion, prop => prop.MapFrom(o => o.Agents.GetAgentAppVersion())).
                    ForMember(x => x.Platform, prop => prop.MapFrom(o => o.PlatformType));
            }
        }
    }
}
