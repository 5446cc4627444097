/*
 * Copies a remote license response onto a local License entity and scans license lists for two
 * alert conditions. One is usage at or above 90 percent of the user count, and the other is an
 * expiry before GeneralVariables.GetThirtyDaysLater. Both scans return the matching license keys,
 * or null when the input is null or empty or nothing matches, so callers test for null, not for an
 * empty list.
 */
using System.Collections.Generic;
using System.Linq;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.Extensions;

public static class LicenseExtensions
{
    /// <summary>
    /// Marks the license as online and overwrites each listed field with the response's value.
    /// </summary>
    public static void ModifyLicenseWithRemoteLicense(this License license, RemoteAdminLicenseResponse remoteAdminLicenseResponse)
    {
        license.OfflineLicense = false;
        license.ActivateTime = remoteAdminLicenseResponse.ActivateTime;
        license.ExpireTime = remoteAdminLicenseResponse.ExpireTime;
        license.UserCount = remoteAdminLicenseResponse.TotalLicenseCount;
        license.UsedLicenseCount = remoteAdminLicenseResponse.UsedLicenseCount;
        // The available count is derived: a total of 50 and 12 used give 38, and the count goes
        // negative if used exceeds total.
        license.AvailableLicenseCount = remoteAdminLicenseResponse.TotalLicenseCount - remoteAdminLicenseResponse.UsedLicenseCount;
        license.LicenseKey = remoteAdminLicenseResponse.LicenseKey;
        license.AppType = remoteAdminLicenseResponse.AppType;
        license.CloudScanType = remoteAdminLicenseResponse.CloudScanType;
        license.CloudScanFileMB = remoteAdminLicenseResponse.CloudScanFileMB;
        license.CloudScanHashMB = remoteAdminLicenseResponse.CloudScanHashMB;
        license.Status = remoteAdminLicenseResponse.Status;
    }

    /// <summary>
    ///     Returns UserCount is full (90% and above) License key(s)
    /// </summary>
    public static List<string>? IsUserLimitNotified(this List<License> licenses)
    {
        var hasUserLimitCount = new List<string>();

        if (licenses == null || !licenses.Any())
        {
            return null;
        }

        foreach (var license in licenses)
        {
            // Integer division truncates, so 9 used of 10 gives 90 and matches, while 89 of 100
            // gives 89 and does not. A user count of zero is skipped, which avoids dividing by
            // zero.
            if (license.UserCount > 0 && (100 * license.UsedLicenseCount) / license.UserCount >= 90)
            {
                hasUserLimitCount.Add(license.LicenseKey);
            }
        }

        return hasUserLimitCount.Any() ? hasUserLimitCount : null;
    }

    public static List<string>? IsLicenseExpireNotified(this List<License> licenses)
    {
        var hasExpireLimitTime = new List<string>();

        if (licenses == null || !licenses.Any())
        {
            return null;
        }

        foreach (var license in licenses)
        {
            if (license.ExpireTime.HasValue)
            {
                // Licenses with no ExpireTime are never reported, while an already expired license
                // also matches because its time is earlier than the threshold.
                if (license.ExpireTime.Value < GeneralVariables.GetThirtyDaysLater())
                {
                    hasExpireLimitTime.Add(license.LicenseKey);
                }
            }
        }

        return hasExpireLimitTime.Any() ? hasExpireLimitTime : null;
    }
}
