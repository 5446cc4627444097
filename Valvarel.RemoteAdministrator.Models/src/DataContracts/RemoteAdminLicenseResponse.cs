/*
 * Result of a license check: whether it passed, the activation window, seat counts, the apps
 * covered and the cloud scan quotas.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class RemoteAdminLicenseResponse
    {
        public bool LicenseResult { get; set; }
        public DateTime? ActivateTime { get; set; }
        public DateTime? ExpireTime { get; set; }
        public long TotalLicenseCount { get; set; }
        public long UsedLicenseCount { get; set; }
        public string LicenseKey { get; set; }
        /// <summary>
        /// This is a flags value, so one license can cover several apps. For example, Antivirus |
        /// Edr = 1 | 16384 = 16385.
        /// </summary>
        public AppTypeFlag AppType { get; set; }
        public CloudScanType CloudScanType { get; set; }
        public long CloudScanFileMB { get; set; }
        public long CloudScanHashMB { get; set; }
        public LicenseStatus Status { get; set; }

    }
}
