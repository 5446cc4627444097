/*
 * Snapshot of one managed device: identity and group, operating system details, locale and time
 * zone, status flags, agent info, memory figures, hardware, location, and child collections of
 * network adapters, identifiers, disks, updates and installed applications.
 */
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class DeviceDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public Guid GroupId { get; set; }

        /// <summary>
        /// Platform has the same enum type; the two are separate properties, and nothing here keeps
        /// them in step.
        /// </summary>
        public DevicePlatform PlatformType { get; set; }
        public DevicePlatformProductType PlatformProductType { get; set; }
        public string? PlatformVersion { get; set; }
        public string? PlatformName { get; set; }
        public string? PlatformServicePackName { get; set; }
        public DevicePlatformSuiteMask PlatformSuiteMask { get; set; }
        public DeviceArchitecture Architecture { get; set; }

        public string? Locale { get; set; }
        public string? Language { get; set; }

        public string? TimezoneStandardName { get; set; }
        public string? TimezoneDaylightName { get; set; }
        public int TimezoneOffset { get; set; }
        public bool IsSsnLockEnable { get; set; }
        public bool IsProtected { get; set; }
        public bool IsUpdateNeeded { get; set; }
        public bool IsNotificated { get; set; }
        public DateTime LastSeenTime { get; set; }
        public string? HostAddress { get; set; }
        public string? Nickname { get; set; }
        public AgentType AgentType { get; set; }
        public DevicePlatform Platform { get; set; }
        /// <summary>
        /// Declared non-nullable but never initialised, so it is null until assigned despite its
        /// type.
        /// </summary>
        public string AppVersion { get; set; }
        /// <summary>
        /// The memory figures are stored as given; nothing here converts units or checks that
        /// available is within total.
        /// </summary>
        public long MemoryLoad { get; set; }
        public long TotalPhysical { get; set; }
        public long AvailablePhysical { get; set; }
        public long TotalPageFile { get; set; }
        public long AvailablePageFile { get; set; }
        public long TotalVirtual { get; set; }
        public long AvailableVirtual { get; set; }
        public string? Manufacturer { get; set; }
        public string? Model { get; set; }
        public string? CpuVendor { get; set; }
        public string? CpuBrand { get; set; }
        public int ProcessorCount { get; set; }
        public DeviceLocationDto? DeviceLocation { get; set; }
        public string? UserName { get; set; }

        /// <summary>
        /// The collections start empty rather than null, so callers can enumerate or add without a
        /// null check unless a setter assigns null.
        /// </summary>
        public ICollection<NetworkAdapterDto> NetworkAdapters { get; set; } = new List<NetworkAdapterDto>();
        public ICollection<DeviceIdentifierDto> DeviceIdentifiers { get; set; } = new List<DeviceIdentifierDto>();
        public ICollection<StorageDiskDto> StorageDisks { get; set; } = new List<StorageDiskDto>();
        public ICollection<WindowsUpdateDto> WindowsUpdates { get; set; } = new List<WindowsUpdateDto>();
        public ICollection<InstalledApplicationDto> InstalledApplications { get; set; } = new List<InstalledApplicationDto>();
    }
}
