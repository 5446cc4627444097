/*
 * Gathers one device's hardware, platform, memory, user, locale, timezone, identity, install and
 * location readings, along with its network adapters and storage disks, into a single object.
 */
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class AgentDeviceSnapshotV2
{
    public string Manufacturer { get; set; }
    public string Model { get; set; }
    public string CpuVendor { get; set; }
    public string CpuBrand { get; set; }
    public int ProcessorCount { get; set; }
    public DevicePlatformSnapshot Platform { get; set; }
    public DeviceArchitecture Architecture { get; set; }
    public Memory Memory { get; set; }
    public string UserName { get; set; }
    public string Locale { get; set; }
    public string Language { get; set; }
    public TimezoneSnapshot Timezone { get; set; }
    public string DeviceUniqueId { get; set; }
    public string InstallLocation { get; set; }
    public string DeviceToken { get; set; }
    /// <summary>
    /// Stays false unless a caller or deserializer sets it.
    /// </summary>
    public bool IsNewAgent { get; set; } = false;
    public DeviceLocationDto DeviceLocationDto { get; set; }
    /// <summary>
    /// Both collections start as empty lists, so a snapshot with no adapters or disks still has
    /// non-null collections to iterate.
    /// </summary>
    public ICollection<NetworkAdapterDto> NetworkAdapters { get; set; } = new List<NetworkAdapterDto>();
    public ICollection<StorageDiskDto> StorageDisks { get; set; } = new List<StorageDiskDto>();
}
