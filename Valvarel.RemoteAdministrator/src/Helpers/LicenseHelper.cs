/*
 * Checks license keys against a remote web service and keeps license records in the database in
 * step with that check and with group assignments. Init must run first: it stores the connection
 * string that RegularLicenseChecks needs and the AutoMapper instance that MoveLicense uses to turn
 * a service response into a License entity. CheckLicenseAsync is the single network call.
 * MoveLicense uses it when the license held in settings rows is not marked offline, and falls back
 * to those rows when the call yields nothing. LicenseGroupChecks and CheckGroupLicense work on a
 * caller's DbContext, while RegularLicenseChecks and MoveLicense open their own.
 */
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Common.Core;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using weltaRel.ExceptionHandler;

namespace Valvarel.RemoteAdministrator.Helpers;

public static class LicenseHelper
{
    /// <summary>
    /// Set only by Init and null until then, in which case RegularLicenseChecks returns at once.
    /// </summary>
    private static string _connectionString;
    /// <summary>
    /// Used by MoveLicense to map a service response, so Init must have run before that path is
    /// taken.
    /// </summary>
    private static AutoMapper.IMapper _mapper;

    public static void Init(string connectionString, AutoMapper.IMapper mapper)
    {
        _connectionString = connectionString;
        _mapper = mapper;
    }

    /// <summary>
    /// Returns null for an empty key, for any exception while calling or parsing, and when the body
    /// deserializes to null. The body is parsed whatever the HTTP status code, so an error response
    /// becomes whatever JSON.NET makes of it.
    /// </summary>
    public static async Task<RemoteAdminLicenseResponse> CheckLicenseAsync(string licenseKey)
    {
        if (string.IsNullOrEmpty(licenseKey))
        {
            return null;
        }

        // A client is created for each call and disposed in the finally block on every path.
        var client = new HttpClient();

        try
        {
            var getUrl = ValvarelWebHost.GetUpdateUrl() + "/api/" + "Licenses" + "/v1/" + licenseKey + "/" + "checkLicenseForRemote";

            var licenseResponse = await client.GetAsync(getUrl);

            var jsonString = await licenseResponse.Content.ReadAsStringAsync();
            var licenseCheckResult = JsonConvert.DeserializeObject<RemoteAdminLicenseResponse>(jsonString);

            // A successful check that carries no status is reported as Approved; an explicit status
            // from the service is kept.
            if (licenseCheckResult != null && (licenseCheckResult.LicenseResult && licenseCheckResult.Status == LicenseStatus.Undefined))
            {
                licenseCheckResult.Status = LicenseStatus.Approved;
            }

            return licenseCheckResult;
        }
        catch (Exception ex)
        {
            // The exception goes to the handler extension, and the method then falls through to
            // return null.
            ex.GetExceptionMessage();
        }
        finally
        {
            client?.Dispose();
        }

        return null;
    }

    /// <summary>
    /// True only when the setting exists and its value reads as true under both Convert.ToBoolean
    /// and bool.TryParse, e.g. "True" or "true". A missing setting or "false" gives false, while a
    /// value Convert.ToBoolean cannot read throws FormatException.
    /// </summary>
    public static bool IsOffline(SettingEntry offlineSetting)
    {
        return offlineSetting != null && Convert.ToBoolean(offlineSetting.Value) && (bool.TryParse(offlineSetting.Value, out var result) && result);
    }

    /// <summary>
    /// Wraps the entity in a SettingEntry so both overloads share one rule; offlineSetting must not
    /// be null here, because its Key is read before any check.
    /// </summary>
    public static bool IsOffline(Setting offlineSetting)
    {
        var offlineSettingEntry = new SettingEntry(offlineSetting.Key, offlineSetting.Value);
        return IsOffline(offlineSettingEntry);
    }

    /// <summary>
    /// Being async void, callers cannot await it or see its failures. Exceptions from building the
    /// context or from ManageRemoteLicense are caught and passed to the handler.
    /// </summary>
    public static async void RegularLicenseChecks()
    {
        if (string.IsNullOrEmpty(_connectionString))
        {
            return;
        }

        try
        {
            DbContextOptionsBuilder<ValvarelDbContext> optionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
            optionsBuilder.UseCustomContextOptionBuilder(_connectionString);
            // The context is disposed when the method ends, after ManageRemoteLicense completes.
            using var dbContext = new ValvarelDbContext(optionsBuilder.Options);

            var settings = new SettingsHelper();
            await settings.ManageRemoteLicense(dbContext);
        }
        catch (Exception ex)
        {
            ex.GetExceptionMessage();
        }
    }

    /// <summary>
    /// Makes groupIds the exact set of groups tied to licenseId and saves once. Example: the
    /// license holds groups A and B and groupIds is [A, C, "x"]. "x" is dropped as not a Guid, A
    /// stays, B has its LicenseId cleared, and C is linked if it exists.
    /// </summary>
    public static async Task LicenseGroupChecks(ValvarelDbContext _context, List<string> groupIds, Guid? licenseId)
    {
        var currentLicense = await _context.Licenses.FirstOrDefaultAsync(x => x.Id == licenseId);

        var groupGuidIds = new List<Guid>();
        foreach (var id in groupIds)
        {
            if (Guid.TryParse(id, out var guidId))
            {
                groupGuidIds.Add(guidId);
            }
        }


        var groupsInLicense = await _context.Groups.Where(x => x.LicenseId == licenseId).ToListAsync();

        if (groupsInLicense != null && groupsInLicense.Any())
        {
            foreach (var group in groupsInLicense)
            {
                if (groupGuidIds != null && groupGuidIds.Any(x => x == group.Id))
                {
                    // Removing matched ids leaves in the list only groups not yet on this license,
                    // which the next loop links.
                    groupGuidIds.Remove(group.Id);
                }
                else
                {
                    group.LicenseId = null;
                }
            }
        }

        if (groupGuidIds.Any())
        {
            foreach (var groupId in groupGuidIds)
            {
                // Ids with no matching group are skipped.
                var group = await _context.Groups.FirstOrDefaultAsync(x => x.Id == groupId);
                if (group != null)
                {
                    group.LicenseId = licenseId;
                }
            }
        }

        await _context.SaveChangesAsync();
    }


    /// <summary>
    /// Disables the group's license when this group is the only one on it. Nothing is saved here,
    /// so the caller must call SaveChangesAsync for IsDisabled to persist.
    /// </summary>
    public static async Task CheckGroupLicense(ValvarelDbContext dbContext, Guid groupId)
    {
        var group = await dbContext.Groups.Where(x => x.Id == groupId).FirstOrDefaultAsync();
        if (group.LicenseId != null)
        {
            var license = await dbContext.Licenses.FirstOrDefaultAsync(x => x.Id == Guid.Parse(group.LicenseId.ToString()));

            if (license.Groups.Any(x => x.Id == groupId) && license.Groups.Count() == 1)
            {
                license.IsDisabled = true;
            }
        }
    }


    /// <summary>
    /// Turns the license stored as settings rows into a License entity, then removes those rows and
    /// saves, all in a context opened on ValvarelWebHost.ConnectionString(). Nothing happens unless
    /// an OfflineLicense setting exists.
    /// </summary>
    public static async Task MoveLicense(string licenseKey)
    {
        DbContextOptionsBuilder<ValvarelDbContext> optionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
        optionsBuilder.UseCustomContextOptionBuilder(ValvarelWebHost.ConnectionString());
        using var context = new ValvarelDbContext(optionsBuilder.Options);
        var license = new License();

        var offlineLicense = context.Settings.FirstOrDefault(x => x.Key == "OfflineLicense");

        var licenseActivationTime = context.Settings.FirstOrDefault(x => x.Key == "LicenseActivationTime");
        var licenseExpireTime = context.Settings.FirstOrDefault(x => x.Key == "LicenseExpireTime");
        var licenseCloudScanType = context.Settings.FirstOrDefault(x => x.Key == "LicenseCloudScanType");

        var totalLicenseCount = context.Settings.FirstOrDefault(x => x.Key == "TotalLicenseCount");
        var usedLicenseCount = context.Settings.FirstOrDefault(x => x.Key == "UsedLicenseCount");
        var availableLicenseCount = context.Settings.FirstOrDefault(x => x.Key == "AvailableLicenseCount");

        var licenseAppType = context.Settings.FirstOrDefault(x => x.Key == "LicenseAppType");

        var cloudScanHashMB = context.Settings.FirstOrDefault(x => x.Key == "CloudScanHashMB");
        var cloudScanFileMB = context.Settings.FirstOrDefault(x => x.Key == "CloudScanFileMB");

        if (offlineLicense != null)
        {
            if (bool.Parse(offlineLicense.Value))
            {
                // Offline: every field comes from the settings rows, and each row read here must
                // exist with a parsable value or the Parse call throws.
                license.ActivateTime = DateTime.Parse(licenseActivationTime.Value);
                license.ExpireTime = DateTime.Parse(licenseExpireTime.Value);
                license.UserCount = long.Parse(totalLicenseCount.Value);
                license.UsedLicenseCount = long.Parse(usedLicenseCount.Value);
                license.AvailableLicenseCount = long.Parse(availableLicenseCount.Value);
                license.OfflineLicense = bool.Parse(offlineLicense.Value);

                license.CloudScanHashMB = long.Parse(cloudScanHashMB.Value);
                license.CloudScanFileMB = long.Parse(cloudScanFileMB.Value);
                // A failed TryParse leaves the enum at its default value.
                Enum.TryParse(licenseCloudScanType.Value, out CloudScanType cloudscanType);
                license.CloudScanType = cloudscanType;
                Enum.TryParse(licenseAppType.Value, out AppTypeFlag appType);
                license.AppType = appType;
                license.Status = LicenseStatus.Approved;
            }
            else
            {
                // Online: the service is asked, and a null result (empty key, failure or empty
                // body) falls back to the stored rows exactly as in the offline branch.
                RemoteAdminLicenseResponse licenseResult = await LicenseHelper.CheckLicenseAsync(licenseKey);

                if (licenseResult == null)
                {
                    license.ActivateTime = DateTime.Parse(licenseActivationTime.Value);
                    license.ExpireTime = DateTime.Parse(licenseExpireTime.Value);
                    license.UserCount = long.Parse(totalLicenseCount.Value);
                    license.UsedLicenseCount = long.Parse(usedLicenseCount.Value);
                    license.AvailableLicenseCount = long.Parse(availableLicenseCount.Value);
                    license.OfflineLicense = bool.Parse(offlineLicense.Value);

                    license.CloudScanHashMB = long.Parse(cloudScanHashMB.Value);
                    license.CloudScanFileMB = long.Parse(cloudScanFileMB.Value);
                    Enum.TryParse(licenseCloudScanType.Value, out  CloudScanType cloudscanType);
                    license.CloudScanType = cloudscanType;
                    Enum.TryParse(licenseAppType.Value, out AppTypeFlag appType);
                    license.AppType = appType;
                    license.Status = LicenseStatus.Approved;
                }
                else
                {
                    // The mapped response replaces the new entity. Available is recomputed, e.g. a
                    // total of 50 and 12 used give 38, and the status follows LicenseResult.
                    license = _mapper.Map<License>(licenseResult);
                    license.UserCount = licenseResult.TotalLicenseCount;
                    license.AvailableLicenseCount = license.UserCount - license.UsedLicenseCount;
                    license.Status = licenseResult.LicenseResult ? LicenseStatus.Approved : LicenseStatus.Undefined;
                }
            }

            license.LicenseKey = licenseKey;
            license.Name = licenseKey;

            // An expiry earlier than the current UTC time overrides any status set above.
            if (license.ExpireTime < DateTime.UtcNow)
            {
                license.Status = LicenseStatus.Expired;
            }

            // The Add and the removals are committed together by the single SaveChangesAsync
            // below.
            context.Licenses.Add(license);
            context.Settings.Remove(licenseActivationTime);
            context.Settings.Remove(licenseExpireTime);
            context.Settings.Remove(licenseCloudScanType);
            context.Settings.Remove(totalLicenseCount);
            context.Settings.Remove(availableLicenseCount);
            context.Settings.Remove(offlineLicense);
            context.Settings.Remove(licenseAppType);
            context.Settings.Remove(cloudScanHashMB);
            context.Settings.Remove(cloudScanFileMB);

            await context.SaveChangesAsync();
        }
    }

}
