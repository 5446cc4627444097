/*
 * Returns settings to an authenticated user who has the Settings page permission: either one
 * setting chosen by the "key" query parameter, compared without regard to case, or the full list.
 * Values come from two places: the global Settings table and a per-user partner row whose Value
 * holds JSON for SettingTypeForPartner. For six keys, the partner JSON is used when that row
 * exists. The other allowed keys read the global table. The full response holds every global
 * entry, plus those six partner values as separate fields.
 */
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class SettingsController : Controller
    {
        /// <summary>
        /// Every return is an Ok result. A key outside the allowed list is treated like an absent
        /// key and gets the full SettingDto, not an error.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Get()
        {
            // The user lookup and permission check come before any query or settings read, so the
            // rest of the method depends on user being set.
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Settings);

            // With no "key" parameter, FirstOrDefault yields a default pair whose empty
            // StringValues converts to null. A repeated parameter such as ?key=a&key=b converts to
            // "a,b", which matches no name below.
            string key = Request.Query.FirstOrDefault(x => x.Key == "key").Value;

            // There is at most one partner row per user, taken as the first match. When it is
            // null, every value comes from the global table.
            var partnerSetting = await _context.SettingsForPartnerUser.FirstOrDefaultAsync(x => x.UserId == user.Id);

            if (!string.IsNullOrEmpty(key))
            {
                // Lowercasing here, and on each literal below, makes "MAXINACTIVITYDAYS" and
                // "maxInactivityDays" both match "maxinactivitydays".
                key = key.ToLowerInvariant();
                // This is the list of keys that may be read one at a time. Any other non-empty key
                // falls through to the full list at the end.
                if (key == "ClientUninstallPassword".ToLowerInvariant() || key == "MaximumLocationHistory".ToLowerInvariant() ||
                    key == "MaxDeviceRegistrationRight".ToLowerInvariant() || key == "MaxDayForNotConnectedDevicesToDelete".ToLowerInvariant() ||
                    key == "MaxInactivityDays".ToLowerInvariant() || key == "OnlyUserRegisterDevice".ToLowerInvariant() ||
                    key == "IpBasedAuthEnabled".ToLowerInvariant() || key == "MaxFailedLoginAttemptsEnableCaptcha".ToLowerInvariant() ||
                    key == "MaxFailedLoginAttemptsCaptcha".ToLowerInvariant() || key == "MaxFailedLoginAttemptsEnable".ToLowerInvariant() ||
                    key == "MaxFailedLoginAttempts".ToLowerInvariant() || key == "DatabaseCleanup".ToLowerInvariant() || key == "RemoteCheckRequestTimeInterval".ToLowerInvariant() ||
                    key == "RequestSyncTimeInterval".ToLowerInvariant() || key == "AutomaticSuperAgent".ToLowerInvariant() || key == "MinDevicesForAutoSuperAgent".ToLowerInvariant() ||
                    key == "MaxAutoSuperAgents".ToLowerInvariant())
                {
                    // Only six of the allowed keys have a partner branch. The other eleven skip
                    // this block, even when a partner row exists, and are read from the global
                    // table.
                    if (partnerSetting != null)
                    {
                        // The JSON is parsed once per single-key request, even though only one
                        // field is then used.
                        var settings = JsonConvert.DeserializeObject<SettingTypeForPartner>(partnerSetting.Value);
                        // The Key in each reply uses the canonical casing from this literal, not
                        // the casing the caller sent.
                        if (key == "ClientUninstallPassword".ToLowerInvariant())
                        {
                            var setting = new Setting()
                            {
                                Key = "ClientUninstallPassword",
                                Value = settings.ClientUninstallPassword
                            };
                            return Ok(setting);

                        }
                        else if (key == "MaximumLocationHistory".ToLowerInvariant())
                        {
                            var setting = new Setting()
                            {
                                Key = "MaximumLocationHistory",
                                Value = settings.MaximumLocationHistory.ToString()
                            };
                            return Ok(setting);
                        }
                        else if (key == "MaxDayForNotConnectedDevicesToDelete".ToLowerInvariant())
                        {
                            var setting = new Setting()
                            {
                                Key = "MaxDayForNotConnectedDevicesToDelete",
                                Value = settings.MaxDayForNotConnectedDevicesToDelete.ToString()
                            };
                            return Ok(setting);
                        }
                        else if (key == "MaxInactivityDays".ToLowerInvariant())
                        {
                            var setting = new Setting()
                            {
                                Key = "MaxInactivityDays",
                                Value = settings.MaxInactivityDays.ToString()
                            };
                            return Ok(setting);
                        }
                        else if (key == "RequestSyncTimeInterval".ToLowerInvariant())
                        {
                            var setting = new Setting()
                            {
                                Key = "RequestSyncTimeInterval",
                                Value = settings.RequestSyncTimeInterval.ToString()
                            };
                            return Ok(setting);
                        }
                        else if (key == "RemoteCheckRequestTimeInterval".ToLowerInvariant())
                        {
                            var setting = new Setting()
                            {
                                Key = "RemoteCheckRequestTimeInterval",
                                Value = settings.RemoteCheckRequestTimeInterval.ToString()
                            };
                            return Ok(setting);
                        }
                    }
                    // The stored key is compared lowercased too (PostgreSQL compares text case by
                    // case), and when no row matches, oneSetting is null and is still passed to Ok.
                    var oneSetting = await _context.Settings.FirstOrDefaultAsync(x => x.Key.ToLower() == key);
                    return Ok(oneSetting);
                }
            }

            // Every global setting is projected as a plain key and value pair. Partner values are
            // not merged into this array.
            var dtos = await _context.Settings.Select(x => new SettingEntry(x.Key, x.Value)).ToArrayAsync();

            var response = new SettingDto(dtos);

            // Partner values are set on dedicated response properties. Global entries with the
            // same key names stay in the array unchanged, so a caller may see both.
            if (partnerSetting != null)
            {
                var settings = JsonConvert.DeserializeObject<SettingTypeForPartner>(partnerSetting.Value);
                response.ClientUninstallPassword = settings.ClientUninstallPassword;
                response.MaximumLocationHistory = settings.MaximumLocationHistory;
                response.MaxDayForNotConnectedDevicesToDelete = settings.MaxDayForNotConnectedDevicesToDelete;
                response.MaxInactivityDays = settings.MaxInactivityDays;
                response.RequestSyncTimeInterval = settings.RequestSyncTimeInterval;
                response.RemoteCheckRequestTimeInterval = settings.RemoteCheckRequestTimeInterval;
            }
            // Without a partner row, the six dedicated properties keep whatever values SettingDto
            // starts with.
            return Ok(response);
        }
    }
}
