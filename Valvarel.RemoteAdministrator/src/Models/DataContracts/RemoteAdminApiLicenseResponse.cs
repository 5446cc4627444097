/*
 * Reports a license check: the result flag, optional activation and expiry times, total and used
 * license counts, the key and the app type.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    using System;

    public class RemoteAdminApiLicenseResponse
    {
        public bool LicenseResult { get; set; }

        public DateTime? ActivateTime { get; set; }

        public DateTime? ExpireTime { get; set; }

        public long TotalLicenseCount { get; set; }

        public long UsedLicenseCount { get; set; }

        public string LicenseKey { get; set; }

        public AppTypeFlag AppType { get; set; }
    }
}
