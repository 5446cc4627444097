/*
 * License details for one device, identified by a string rather than a Guid.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class RemoteLicensedUserDto
    {
        public string DeviceUniqueId { get; set; }
        public string LicenseKey { get; set; }
        public ValvarelOperatingSystem ValvarelOperatingSystem { get; set; }
        /// <summary>
        /// A single AgentType value, unlike RemoteAdminLicenseResponse, which uses the AppTypeFlag
        /// bit set, so the two do not convert directly.
        /// </summary>
        public AgentType AppType { get; set; }
        public DateTime? ActivateTime { get; set; }
        public DateTime? ExpireTime { get; set; }
        public CloudScanType CloudScanType { get; set; }
        public long CloudScanFileMB { get; set; }
        public long CloudScanHashMB { get; set; }
    }
}
