/*
 * Holds what a device sends when checking for updates: license key, device id, platform and
 * architecture flags, update channel, app type, language, and a version number for each component.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class CheckUpdateForUpdateServer
    {
        public string LicenseKey { get; set; }
        public string DeviceUniqueId { get; set; }
        public ValvarelOperatingSystemFlag OperatingSystem { get; set; }
        public UpdateChannel UpdateChannel { get; set; }
        public ArchitectureFlag Architecture { get; set; }
        public AppTypeFlag AppType { get; set; }
        public Language Language { get; set; }
        /// <summary>
        /// Component versions are held as long integers rather than version strings.
        /// </summary>
        public long ApiVersion { get; set; }
        public long GmsVersion { get; set; }
        public long GbsVersion { get; set; }
        public long PesVersion { get; set; }
        public long UasVersion { get; set; }
        public int Products { get; set; }
    }
}
