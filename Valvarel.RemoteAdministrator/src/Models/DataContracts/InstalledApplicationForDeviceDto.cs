/*
 * Joins an installed application with its device into one row. The profile, nested in the DTO
 * class, maps InstalledApplication to this shape. AppName takes the application's name and Name
 * takes the device's. Each device-derived field falls back to a fixed value when Device is null.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class InstalledApplicationForDeviceDto
    {
        public Guid DeviceId { get; set; }

        public string Name { get; set; }

        public string AppName { get; set; }

        public string PlatformName { get; set; }

        public DeviceArchitecture Architecture { get; set; }

        public DateTime LastSeenTime { get; set; }

        public string HostAddress { get; set; }

        /// <summary>
        /// Set by DevicesModelHelper.GetStatus from the device's agents, or to the zero value when
        /// there is no device.
        /// </summary>
        public DeviceStatus Status { get; set; }

        public string Publisher { get; set; }

        public string Version { get; set; }

        public bool IsPatchNeeded { get; set; }

        /// <summary>
        /// Nested type, reached as
        /// InstalledApplicationForDeviceDto.InstalledApplicationForDeviceDtoProfile.
        /// </summary>
        public class InstalledApplicationForDeviceDtoProfile : Profile
        {
            public InstalledApplicationForDeviceDtoProfile()
            {
                // The fallbacks for a null Device are an empty host and name, a platform of "-",
                // and zero for architecture and status. LastSeenTime takes DateTime.UtcNow at
                // mapping time, so a deviceless row shows the moment it was mapped. DeviceId comes
                // from the application itself, so it is filled even without a loaded Device.
                CreateMap<Models.InstalledApplication, InstalledApplicationForDeviceDto>()
                    .ForMember(x => x.HostAddress, prop => prop.MapFrom(o => o.Device != null ? o.Device.OldHostAddress : string.Empty))
                    .ForMember(x => x.Architecture, prop => prop.MapFrom(o => o.Device != null ? o.Device.Architecture : 0))
                    .ForMember(x => x.LastSeenTime, prop => prop.MapFrom(o => o.Device != null ? o.Device.LastSeenTime : DateTime.UtcNow))
                    .ForMember(x => x.PlatformName, prop => prop.MapFrom(o => o.Device != null ? o.Device.PlatformName : "-"))
                    .ForMember(x => x.DeviceId, prop => prop.MapFrom(o => o.DeviceId))
                    .ForMember(x => x.Name, prop => prop.MapFrom(o => o.Device != null ? o.Device.Name : string.Empty))
                    .ForMember(x => x.AppName, prop => prop.MapFrom(o => o.Name))
                    .ForMember(x => x.Status, prop => prop.MapFrom(o => o.Device != null ? DevicesModelHelper.GetStatus(o.Device.Agents) : 0));
            }
        }
    }
}
