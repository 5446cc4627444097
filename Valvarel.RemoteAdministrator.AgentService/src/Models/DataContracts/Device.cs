/*
 * Defines a flat device shape and the AutoMapper profile that fills it from a Device. AutoMapper
 * copies members whose names match on both sides by convention. The profile computes four flags
 * from the device's Agents collection and maps the host address from a differently named source
 * member. The DTO therefore reports one protection, update and notification status per device
 * instead of per agent.
 */
namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using AutoMapper;
    using Valvarel.RemoteAdministrator.Models;
    using Valvarel.RemoteAdministrator.Models.DataContracts;

    public class DeviceDto
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public Guid GroupId { get; set; }

        public DevicePlatform PlatformType { get; set; }

        public DevicePlatformProductType PlatformProductType { get; set; }

        public string PlatformVersion { get; set; }

        public string PlatformName { get; set; }

        public string PlatformServicePackName { get; set; }

        public DevicePlatformSuiteMask PlatformSuiteMask { get; set; }

        public DeviceArchitecture Architecture { get; set; }

        public string Locale { get; set; }

        public string Language { get; set; }

        public string TimezoneStandardName { get; set; }

        public string TimezoneDaylightName { get; set; }

        public int TimezoneOffset { get; set; }

        public bool IsSsnLockEnable { get; set; }

        public bool IsProtected { get; set; }

        public bool IsUpdateNeeded { get; set; }

        public bool IsNotificated { get; set; }

        public DateTime LastSeenTime { get; set; }

        public string HostAddress { get; set; }

        public string Nickname { get; set; }

        public long MemoryLoad { get; set; }

        public long TotalPhysical { get; set; }

        public long AvailablePhysical { get; set; }

        public long TotalPageFile { get; set; }

        public long AvailablePageFile { get; set; }

        public long TotalVirtual { get; set; }

        public long AvailableVirtual { get; set; }

        public string Manufacturer { get; set; }

        public string Model { get; set; }

        public string CpuVendor { get; set; }

        public string CpuBrand { get; set; }

        public int ProcessorCount { get; set; }

        public DeviceLocationDto DeviceLocation { get; set; }

        /// <summary>
        /// The five collections start as empty lists, so a new DeviceDto holds no null collection
        /// unless something assigns one.
        /// </summary>
        public ICollection<NetworkAdapterDto> NetworkAdapters { get; set; } = new List<NetworkAdapterDto>();

        public ICollection<DeviceIdentifierDto> DeviceIdentifiers { get; set; } = new List<DeviceIdentifierDto>();

        public ICollection<StorageDiskDto> StorageDisks { get; set; } = new List<StorageDiskDto>();

        public ICollection<WindowsUpdateDto> WindowsUpdates { get; set; } = new List<WindowsUpdateDto>();

        public ICollection<InstalledApplicationDto> InstalledApplications { get; set; } = new List<InstalledApplicationDto>();
    }

    /// <summary>
    /// Builds device-level flags from the device's agents.
    /// </summary>
    public class DeviceDtoProfile : Profile
    {
        /// <summary>
        /// AutoMapper runs this constructor when the profile is registered, and any member not
        /// configured here falls back to name matching.
        /// </summary>
        public DeviceDtoProfile()
        {
            // IsSsnLockEnable takes the first ValvarelComplete agent's value and falls back to
            // false when there is no such agent or its value is null. IsProtected needs at least
            // one agent and every agent Running: an empty list gives false, and Running plus
            // UpdateNeeded gives false. IsUpdateNeeded is true if any agent is UpdateNeeded.
            // IsNotificated uses All with no Any guard, so a device with no agents gives true, and
            // a single agent whose NotificationState is not true gives false. HostAddress comes
            // from HostAddressIpAddress because the names differ.
            this.CreateMap<Device, DeviceDto>()
                .ForMember(x => x.IsSsnLockEnable, prop => prop.MapFrom(x => x.Agents.Where(w => w.Type == AgentType.ValvarelComplete).Select(s => s.IsSsnLockEnable).FirstOrDefault() ?? false))
                .ForMember(x => x.IsProtected, prop => prop.MapFrom(x => x.Agents.Any() && x.Agents.All(a => a.State == AgentState.Running)))
                .ForMember(x => x.IsUpdateNeeded, prop => prop.MapFrom(x => x.Agents.Any(a => a.State == AgentState.UpdateNeeded)))
                .ForMember(x => x.IsNotificated, prop => prop.MapFrom(x => x.Agents.All(a => a.NotificationState == true)))
                .ForMember(x => x.HostAddress, prop => prop.MapFrom(x => x.HostAddressIpAddress));
        }
    }
}
