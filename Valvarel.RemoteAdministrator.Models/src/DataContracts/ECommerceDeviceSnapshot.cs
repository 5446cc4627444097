/*
 * Holds one device's hardware, platform, user, network, storage, timezone and
 * installed-application details as a settable data contract, followed by its identity, install
 * location, token and agent flag.
 */
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// Full device report including installed applications; the three collections start empty so a
    /// missing list is never null.
    /// </summary>
    public class DeviceSnapshot
    {
        public string Manufacturer { get; set; }

        public string Model { get; set; }

        public string CpuVendor { get; set; }

        public string CpuBrand { get; set; }

        /// <summary>
        /// Unset counts stay at the int default of zero, so zero cannot be told apart from an
        /// omitted value.
        /// </summary>
        public int ProcessorCount { get; set; }

        public DevicePlatformSnapshot Platform { get; set; }

        public DeviceArchitecture Architecture { get; set; }

        public Memory Memory { get; set; }

        public string UserName { get; set; }

        public string Locale { get; set; }

        public string Language { get; set; }

        /// <summary>
        /// Public setters let a caller replace the empty default, even with null, so the empty
        /// start holds only until assignment.
        /// </summary>
        public ICollection<NetworkAdapterDto> NetworkAdapters { get; set; } = [];

        public ICollection<StorageDiskDto> StorageDisks { get; set; } = [];

        public TimezoneSnapshot Timezone { get; set; }

        public ICollection<InstalledApplicationDto> InstalledApplications { get; set; } = [];

        public string DeviceUniqueId { get; set; }

        public string InstallLocation { get; set; }

        public string DeviceToken { get; set; }

        public bool IsNewAgent { get; set; }
    }
}
