/*
 * Flattens an installed application and the device it sits on into one export row. Name,
 * Publisher, Version, Id and IsPatchNeeded are copied by name, and the device fields come through
 * explicit maps.
 */
using AutoMapper;
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class InstalledApplicationExportDto
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Publisher { get; set; }

        public string Version { get; set; }

        public string DeviceName { get; set; }

        public string HostAddressIpAddress { get; set; }

        public string PlatformName { get; set; }

        public DateTime LastSeenTime { get; set; }

        public bool IsPatchNeeded { get; set; }
    }

    public class InstalledApplicationExportDtoProfile : Profile
    {
        public InstalledApplicationExportDtoProfile()
        {
            // Each device field checks Device for null first: an application without a loaded
            // device exports empty strings for name, address and platform, and DateTime.MinValue
            // as LastSeenTime.
            CreateMap<Models.InstalledApplication, InstalledApplicationExportDto>()
                .ForMember(d => d.DeviceName, m => m.MapFrom(s => s.Device != null ? s.Device.Name : string.Empty))
                .ForMember(d => d.HostAddressIpAddress, m => m.MapFrom(s => s.Device != null ? s.Device.HostAddressIpAddress : string.Empty))
                .ForMember(d => d.PlatformName, m => m.MapFrom(s => s.Device != null ? s.Device.PlatformName : string.Empty))
                .ForMember(d => d.LastSeenTime, m => m.MapFrom(s => s.Device != null ? s.Device.LastSeenTime : DateTime.MinValue));
        }
    }
}
