/*
 * Describes one device as an agent reports it: hardware, platform, memory, user locale, timezone,
 * location, identifiers and the flag marking a new agent, plus its network adapters and storage
 * disks.
 */
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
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
        public bool IsNewAgent { get; set; }
        public DeviceLocationDto DeviceLocationDto { get; set; }

        /// <summary>
        /// Both collections start empty, so a snapshot built without adapters or disks gives empty
        /// lists rather than null unless a caller sets them to null.
        /// </summary>
        public ICollection<NetworkAdapterDto> NetworkAdapters { get; set; } = [];
        public ICollection<StorageDiskDto> StorageDisks { get; set; } = [];
    }
}
