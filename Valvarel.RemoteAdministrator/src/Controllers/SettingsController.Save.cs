/*
 * Applies a batch of setting changes sent by POST and writes one audit record for each change it
 * accepts. The user, their admin status and any per-user override row are loaded once. Each entry
 * is then matched on its exact Key, and its own branch checks, stores and audits it. Where an
 * override row exists, some keys edit that row's JSON. Otherwise administrators write the global
 * store through SettingsHelper.InternalPost, and partners get a new override row seeded from the
 * global values. Two interval keys also rewrite appsettings.json and set a flag that, for an
 * Administrator, restarts services after the loop; keys with no branch go to the single-entry Post
 * overload.
 */
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Common.Helpers;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Workflow;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.Reflection;
using Microsoft.AspNetCore.RateLimiting;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class SettingsController : Controller
    {
        /// <summary>
        /// Entries run in list order and each branch commits on its own. If something throws part
        /// way, such as int.Parse on non-numeric text, earlier entries stay saved and audited and
        /// later ones never run. The response is Ok(true) whenever the loop finishes, even if every
        /// entry was skipped.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] List<SettingEntryUpdateDto> entries)
        {
            // The user is resolved first because the invalid-model path and every branch below
            // need both the user and its Id.
            var user = await this.FindAuthenticatedUserAsync(_context);

            // This record holds the caller's IP and the Setting domain. The loop copies these two
            // fields into a fresh record for each entry, so no severity, action or details carry
            // over between entries.
            var auditLog = new AuditLog()
            {
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Setting
            };

            // Binding failures go to the input-control helper together with the audit template and
            // user. Its result is returned as is, before any setting is read or written.
            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            }

            var isOk = false;
            // IsAdmin from this result gates most global writes below. It is a different test from
            // user.Role, which the partner branches and the final restart check use.
            var userAdminHelper = await Helpers.UserHelper.CheckUserAdmin(_context, user.Id);
            UserHelper.CheckUserPermission(_context, user, PageId.Settings, PageId.Undefined);

            // A body that binds to null gets 400. An empty list passes this check, runs no
            // iterations and returns Ok(true).
            if (entries == null)
            {
                return BadRequest();
            }
            // Loaded once for the whole batch. When it is present, ClientUninstallPassword,
            // MaximumLocationHistory, MaxDayForNotConnectedDevicesToDelete, MaxInactivityDays,
            // RequestSyncTimeInterval and RemoteCheckRequestTimeInterval change this row's JSON
            // instead of the global settings.
            var settingForUser = await _context.SettingsForPartnerUser.FirstOrDefaultAsync(x => x.UserId == user.Id);
            foreach (var entry in entries)
            {
                // Null items are skipped with no audit record.
                if (entry == null)
                {
                    continue;
                }
                // Each entry's change is its own audit entry.
                auditLog = new AuditLog { HostAddress = auditLog.HostAddress, AuditLogDomain = auditLog.AuditLogDomain };
                // Trimming here means every branch sees the value without surrounding whitespace.
                // A null value stays null, which is why the null-conditional operator is used.
                entry.Value = entry.Value?.Trim();

                // A new helper is created for each entry, and every global write below goes
                // through its InternalPost with the shared context.
                var settingsHelper = new SettingsHelper();
                // The whole global settings table is read again for each entry and wrapped in
                // SettingDto. Its typed properties fill the other fields when a partner's first
                // override row is built.
                var allSetting = await _context.Settings.Select(x => new SettingEntry(x.Key, x.Value)).ToArrayAsync();
                var allsetting = new SettingDto(allSetting);



                // Keys are compared with exact, case-sensitive equality, so a key such as
                // "clientuninstallpassword" falls through to the final else branch.
                if (entry?.Key == "ClientUninstallPassword")
                {
                    // An administrator who submits a blank password keeps the stored one, and no
                    // audit record is written. For other users a blank value goes on into the save
                    // paths below.
                    if (userAdminHelper.IsAdmin && (string.IsNullOrEmpty(entry.Value) || string.IsNullOrEmpty(entry.Value.Trim())))
                    {
                        continue;
                    }

                    // The pair carries the trimmed value and is what gets pushed to devices and
                    // what InternalPost stores.
                    var pair = new SettingEntryDto
                    {
                        Key = "ClientUninstallPassword",
                        Value = entry.Value
                    };
                    // With an override row, the password is written into the row's JSON and saved,
                    // then pushed to the mobile devices of the user's group.
                    if (settingForUser is not null)
                    {
                        // The JSON is deserialized, one property is set and the object is
                        // serialized again, so the row's other override values are kept.
                        var groupCustomSetting = JsonConvert.DeserializeObject<SettingTypeForPartner>(settingForUser.Value);
                        if (groupCustomSetting is not null)
                        {
                            groupCustomSetting.ClientUninstallPassword = entry.Value;
                            settingForUser.Value = JsonConvert.SerializeObject(groupCustomSetting);
                            // SaveChangesAsync commits every pending change tracked by the
                            // context, not only this row.
                            await _context.SaveChangesAsync();
                        }

                        // The group is found by owner and reseller type. For a Partner its
                        // ResellerType must be something other than Undefined; for any other role
                        // it must be Undefined. Only the first match is used.
                        var group = await _context.Groups.FirstOrDefaultAsync(x => x.UserId == user.Id && (user.Role == UserRole.Partner ? x.ResellerType != ResellerType.Undefined : x.ResellerType == ResellerType.Undefined));
                        if (group is not null)
                        {
                            // Only Android and iOS devices in that group are loaded for the push;
                            // other platforms are not included.
                            var devices = await _context.Devices.Where(x => (x.PlatformType == DevicePlatform.Android || x.PlatformType == DevicePlatform.Ios) && x.GroupId == group.Id).ToListAsync();
                            SendMobilePush.PushInstantChanges(pair, devices);
                        }
                    }
                    else
                    {
                        // Without an override row, administrators change the global value and
                        // partners get a new override row. Any other role leaves isSaved false, so
                        // the entry is skipped with no audit record.
                        var isSaved = false;
                        if (userAdminHelper.IsAdmin)
                        {
                            // For administrators every Android and iOS device in the database is
                            // loaded, not just one group. The push call comes before the global
                            // save.
                            var devices = await _context.Devices.Where(x => x.PlatformType == DevicePlatform.Android || x.PlatformType == DevicePlatform.Ios).ToListAsync();
                            SendMobilePush.PushInstantChanges(pair, devices);

                            isSaved = await settingsHelper.InternalPost(_context, pair);
                        }
                        else if (user.Role == UserRole.Partner)
                        {
                            // The new row copies the current global values for the other four
                            // fields and replaces only the password with the submitted one.
                            var partnerSetting = new SettingTypeForPartner();
                            partnerSetting.ClientUninstallPassword = entry.Value;
                            partnerSetting.MaximumLocationHistory = allsetting.MaximumLocationHistory;
                            partnerSetting.MaxDayForNotConnectedDevicesToDelete = allsetting.MaxDayForNotConnectedDevicesToDelete;
                            partnerSetting.RequestSyncTimeInterval = allsetting.RequestSyncTimeInterval;
                            partnerSetting.RemoteCheckRequestTimeInterval = allsetting.RemoteCheckRequestTimeInterval;

                            var jsonToCreate = new SettingsForPartnerUser()
                            {
                                Id = Guid.NewGuid(),
                                CreatedByUserId = user.Id,
                                UserId = user.Id,
                                Value = JsonConvert.SerializeObject(partnerSetting)
                            };

                            // AddAsync followed by SaveChangesAsync inserts the row at once.
                            // isSaved is then set to true, since a failing save throws instead of
                            // returning.
                            await _context.SettingsForPartnerUser.AddAsync(jsonToCreate);
                            await _context.SaveChangesAsync();
                            isSaved = true;
                        }

                        if (!isSaved) continue;
                    }

                    // Details is cleared, so the password itself never reaches the audit log; the
                    // record only says that it changed.
                    auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                    auditLog.AuditLogActionType = AuditLogActionType.ClientUninstallPassword;
                    auditLog.Details = null;
                    await _context.CreateAuditLogAsync(auditLog, user);
                }
                else if (entry?.Key == "MaximumLocationHistory")
                {
                    // Blank values and anything that parses to zero or less are skipped: "0" or
                    // "-5" is dropped, "30" goes on. Text that is not an integer, such as "abc",
                    // makes int.Parse throw and ends the rest of the batch.
                    if (string.IsNullOrEmpty(entry.Value) || string.IsNullOrEmpty(entry.Value.Trim()) || int.Parse(entry.Value) <= 0) continue;

                    var pair = new SettingEntryDto
                    {
                        Key = "MaximumLocationHistory",
                        Value = entry.Value
                    };
                    // With an override row, the new number replaces only MaximumLocationHistory in
                    // its JSON.
                    if (settingForUser is not null)
                    {
                        var settingType = JsonConvert.DeserializeObject<SettingTypeForPartner>(settingForUser.Value);
                        if (settingType is not null)
                        {
                            // Stored as an int in the override JSON, while the global path below
                            // stores the submitted string through InternalPost.
                            settingType.MaximumLocationHistory = int.Parse(entry.Value);
                            settingForUser.Value = JsonConvert.SerializeObject(settingType);
                            await _context.SaveChangesAsync();
                        }
                    }
                    else
                    {
                        var isSaved = false;
                        if (userAdminHelper.IsAdmin)
                        {
                            isSaved = await settingsHelper.InternalPost(_context, pair);
                        }
                        else if (user.Role == UserRole.Partner)
                        {
                            // Seeded like the password branch, except that the location-history
                            // field takes the new number.
                            var partnerSetting = new SettingTypeForPartner();
                            partnerSetting.ClientUninstallPassword = allsetting.ClientUninstallPassword;
                            partnerSetting.MaximumLocationHistory = int.Parse(entry.Value);
                            partnerSetting.MaxDayForNotConnectedDevicesToDelete = allsetting.MaxDayForNotConnectedDevicesToDelete;
                            partnerSetting.RequestSyncTimeInterval = allsetting.RequestSyncTimeInterval;
                            partnerSetting.RemoteCheckRequestTimeInterval = allsetting.RemoteCheckRequestTimeInterval;

                            var jsonToCreate = new SettingsForPartnerUser()
                            {
                                Id = Guid.NewGuid(),
                                CreatedByUserId = user.Id,
                                UserId = user.Id,
                                Value = JsonConvert.SerializeObject(partnerSetting)
                            };
                            await _context.SettingsForPartnerUser.AddAsync(jsonToCreate);
                            await _context.SaveChangesAsync();
                            isSaved = true;
                        }

                        if (!isSaved) continue;
                    }

                    auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                    auditLog.AuditLogActionType = AuditLogActionType.MaximumLocationHistory;
                    // Details keeps the submitted value, for example "30", so the audit trail
                    // shows what the setting was set to.
                    auditLog.Details = entry.Value;
                    await _context.CreateAuditLogAsync(auditLog, user);
                }
                else if (entry?.Key == "MaxDeviceRegistrationRight")
                {
                    // Same positive-integer rule: "5" goes on, "0" is skipped, and non-numeric
                    // text throws.
                    if (string.IsNullOrEmpty(entry.Value) || string.IsNullOrEmpty(entry.Value.Trim()) || int.Parse(entry.Value) <= 0) continue;

                    var pair = new SettingEntryDto
                    {
                        Key = "MaxDeviceRegistrationRight",
                        Value = entry.Value
                    };

                    // This setting is global only. Because && short-circuits, InternalPost is
                    // never called for a non-admin, and nothing is audited.
                    var isSaved = userAdminHelper.IsAdmin && await settingsHelper.InternalPost(_context, pair);
                    if (isSaved)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                        auditLog.AuditLogActionType = AuditLogActionType.MaxDeviceRegistrationRight;
                        auditLog.Details = entry.Value;
                        await _context.CreateAuditLogAsync(auditLog, user);
                    }

                }
                else if (entry?.Key == "OnlyUserRegisterDevice")
                {
                    // There is no blank check; the value, even null, goes to InternalPost as it
                    // is.
                    var pair = new SettingEntryDto
                    {
                        Key = "OnlyUserRegisterDevice",
                        Value = entry.Value
                    };

                    var isSaved = userAdminHelper.IsAdmin && await settingsHelper.InternalPost(_context, pair);
                    if (isSaved)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                        // Only the exact lower-case string "true" records the open action. "True",
                        // "1", blank or null all record the close action, and Details stays null
                        // on this fresh record.
                        auditLog.AuditLogActionType = entry.Value == "true" ? AuditLogActionType.DeviceRegistrationWithLDAPUserOpen : AuditLogActionType.DeviceRegistrationWithLDAPUserClose;
                        await _context.CreateAuditLogAsync(auditLog, user);
                    }

                }
                else if (entry?.Key == "MaxDayForNotConnectedDevicesToDelete")
                {
                    // Only blank values are rejected, so "0" and negative numbers pass. int.Parse
                    // runs only on the override paths, so an administrator with no override row
                    // sends the string unparsed to InternalPost.
                    if (string.IsNullOrEmpty(entry.Value) || string.IsNullOrEmpty(entry.Value.Trim())) continue;

                    var pair = new SettingEntryDto
                    {
                        Key = "MaxDayForNotConnectedDevicesToDelete",
                        Value = entry.Value
                    };
                    if (settingForUser is not null)
                    {
                        var settingType = JsonConvert.DeserializeObject<SettingTypeForPartner>(settingForUser.Value);
                        if (settingType is not null)
                        {
                            // Parsed to int for the JSON; text such as "abc" throws here.
                            settingType.MaxDayForNotConnectedDevicesToDelete = int.Parse(entry.Value);
                            settingForUser.Value = JsonConvert.SerializeObject(settingType);
                            await _context.SaveChangesAsync();
                        }
                    }
                    else
                    {
                        var isSaved = false;
                        if (userAdminHelper.IsAdmin)
                        {
                            isSaved = await settingsHelper.InternalPost(_context, pair);
                        }
                        else if (user.Role == UserRole.Partner)
                        {
                            // Seeded like the other partner branches, with only this field
                            // replaced.
                            var partnerSetting = new SettingTypeForPartner();
                            partnerSetting.ClientUninstallPassword = allsetting.ClientUninstallPassword;
                            partnerSetting.MaximumLocationHistory = allsetting.MaximumLocationHistory;
                            partnerSetting.MaxDayForNotConnectedDevicesToDelete = int.Parse(entry.Value);
                            partnerSetting.RequestSyncTimeInterval = allsetting.RequestSyncTimeInterval;
                            partnerSetting.RemoteCheckRequestTimeInterval = allsetting.RemoteCheckRequestTimeInterval;

                            var jsonToCreate = new SettingsForPartnerUser()
                            {
                                Id = Guid.NewGuid(),
                                CreatedByUserId = user.Id,
                                UserId = user.Id,
                                Value = JsonConvert.SerializeObject(partnerSetting)
                            };
                            await _context.SettingsForPartnerUser.AddAsync(jsonToCreate);
                            await _context.SaveChangesAsync();
                            isSaved = true;
                        }

                        if (!isSaved) continue;
                    }

                    auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                    auditLog.AuditLogActionType = AuditLogActionType.MaxDayForNotConnectedDevicesToDelete;
                    auditLog.Details = entry.Value;
                    await _context.CreateAuditLogAsync(auditLog, user);
                }
                else if (entry?.Key == "MaxInactivityDays")
                {
                    // As with the previous key, only blank values are rejected and "0" is
                    // accepted.
                    if (string.IsNullOrEmpty(entry.Value) || string.IsNullOrEmpty(entry.Value.Trim())) continue;

                    var pair = new SettingEntryDto
                    {
                        Key = "MaxInactivityDays",
                        Value = entry.Value
                    };
                    if (settingForUser is not null)
                    {
                        var settingType = JsonConvert.DeserializeObject<SettingTypeForPartner>(settingForUser.Value);
                        if (settingType is not null)
                        {
                            // int.Parse throws on text that is not an integer.
                            settingType.MaxInactivityDays = int.Parse(entry.Value);
                            settingForUser.Value = JsonConvert.SerializeObject(settingType);
                            await _context.SaveChangesAsync();
                        }
                    }
                    else
                    {
                        // With no override row, the value goes straight to InternalPost, and only
                        // a true result leads to an audit record.
                        var isSaved = await settingsHelper.InternalPost(_context, pair);

                        if (!isSaved) continue;
                    }

                    auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                    auditLog.AuditLogActionType = AuditLogActionType.MaxInactivityDays;
                    auditLog.Details = entry.Value;
                    await _context.CreateAuditLogAsync(auditLog, user);
                }
                else if (entry?.Key == "IpBasedAuthEnabled")
                {
                    // There is no blank check. This toggle is admin-only, and its audit action
                    // uses the same exact "true" test as the other toggles.
                    var pair = new SettingEntryDto
                    {
                        Key = "IpBasedAuthEnabled",
                        Value = entry.Value
                    };
                    var isSaved = userAdminHelper.IsAdmin && await settingsHelper.InternalPost(_context, pair);
                    if (isSaved)
                    {
                        // "true" records enabled; any other value, including null, records
                        // disabled.
                        auditLog.AuditLogActionType = entry.Value == "true" ? AuditLogActionType.PanelAccessRestrictionEnabled : AuditLogActionType.PanelAccessRestrictionDisabled;
                        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                        await _context.CreateAuditLogAsync(auditLog, user);
                    }
                }
                else if (entry?.Key == "MaxFailedLoginAttemptsEnable")
                {
                    // Blank values are skipped here, unlike the IpBasedAuthEnabled and
                    // OnlyUserRegisterDevice toggles.
                    if (string.IsNullOrEmpty(entry.Value) || string.IsNullOrEmpty(entry.Value.Trim())) continue;
                    var pair = new SettingEntryDto
                    {
                        Key = "MaxFailedLoginAttemptsEnable",
                        Value = entry.Value
                    };
                    var isSaved = userAdminHelper.IsAdmin && await settingsHelper.InternalPost(_context, pair);
                    if (isSaved)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                        // Same exact "true" comparison. Details is left null for this toggle.
                        auditLog.AuditLogActionType = entry.Value == "true" ? AuditLogActionType.MaxFailedLoginAttemptsEnabled : AuditLogActionType.MaxFailedLoginAttemptsDisabled;
                        await _context.CreateAuditLogAsync(auditLog, user);
                    }
                }
                else if (entry?.Key == "MaxFailedLoginAttemptsEnableCaptcha")
                {
                    if (string.IsNullOrEmpty(entry.Value) || string.IsNullOrEmpty(entry.Value.Trim())) continue;
                    var pair = new SettingEntryDto
                    {
                        Key = "MaxFailedLoginAttemptsEnableCaptcha",
                        Value = entry.Value
                    };
                    var isSaved = userAdminHelper.IsAdmin && await settingsHelper.InternalPost(_context, pair);
                    if (isSaved)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                        // Unlike the non-captcha toggle, Details also records the raw value.
                        auditLog.AuditLogActionType = entry.Value == "true" ? AuditLogActionType.MaxFailedLoginAttemptsEnableCaptcha : AuditLogActionType.MaxFailedLoginAttemptsDisableCaptcha;
                        auditLog.Details = entry.Value;
                        await _context.CreateAuditLogAsync(auditLog, user);
                    }
                }
                else if (entry?.Key == "MaxFailedLoginAttempts")
                {
                    // Positive integers only: "3" passes, "0" is skipped and non-numeric text
                    // throws.
                    if (string.IsNullOrEmpty(entry.Value) || string.IsNullOrEmpty(entry.Value.Trim()) || int.Parse(entry.Value) <= 0) continue;
                    var pair = new SettingEntryDto
                    {
                        Key = "MaxFailedLoginAttempts",
                        Value = entry.Value
                    };
                    var isSaved = userAdminHelper.IsAdmin && await settingsHelper.InternalPost(_context, pair);
                    if (isSaved)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                        auditLog.AuditLogActionType = AuditLogActionType.MaxFailedLoginAttempts;
                        auditLog.Details = entry.Value;
                        await _context.CreateAuditLogAsync(auditLog, user);
                    }
                }
                else if (entry?.Key == "MaxFailedLoginAttemptsCaptcha")
                {
                    // Same rule as MaxFailedLoginAttempts, applied to the captcha threshold.
                    if (string.IsNullOrEmpty(entry.Value) || string.IsNullOrEmpty(entry.Value.Trim()) || int.Parse(entry.Value) <= 0) continue;
                    var pair = new SettingEntryDto
                    {
                        Key = "MaxFailedLoginAttemptsCaptcha",
                        Value = entry.Value
                    };
                    var isSaved = userAdminHelper.IsAdmin && await settingsHelper.InternalPost(_context, pair);
                    if (isSaved)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                        auditLog.AuditLogActionType = AuditLogActionType.MaxFailedLoginAttemptsCaptcha;
                        auditLog.Details = entry.Value;
                        await _context.CreateAuditLogAsync(auditLog, user);
                    }
                }
                else if (entry?.Key == "MinDevicesForAutoSuperAgent")
                {
                    // Positive-integer rule again; the value is stored and audited as the
                    // submitted string.
                    if (string.IsNullOrEmpty(entry.Value) || string.IsNullOrEmpty(entry.Value.Trim()) || int.Parse(entry.Value) <= 0) continue;
                    var pair = new SettingEntryDto
                    {
                        Key = "MinDevicesForAutoSuperAgent",
                        Value = entry.Value
                    };

                    var isSaved = userAdminHelper.IsAdmin && await settingsHelper.InternalPost(_context, pair);
                    if (isSaved)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                        auditLog.AuditLogActionType = AuditLogActionType.MinDevicesForAutoSuperAgent;
                        auditLog.Details = entry.Value;
                        await _context.CreateAuditLogAsync(auditLog, user);
                    }
                }
                else if (entry?.Key == "MaxAutoSuperAgents")
                {
                    // Positive-integer rule, with an admin-only global write.
                    if (string.IsNullOrEmpty(entry.Value) || string.IsNullOrEmpty(entry.Value.Trim()) || int.Parse(entry.Value) <= 0) continue;
                    var pair = new SettingEntryDto
                    {
                        Key = "MaxAutoSuperAgents",
                        Value = entry.Value
                    };

                    var isSaved = userAdminHelper.IsAdmin && await settingsHelper.InternalPost(_context, pair);
                    if (isSaved)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                        auditLog.AuditLogActionType = AuditLogActionType.MaxAutoSuperAgents;
                        auditLog.Details = entry.Value;
                        await _context.CreateAuditLogAsync(auditLog, user);
                    }
                }
                else if (entry?.Key == "DatabaseCleanup")
                {
                    // The value is a JSON array that is stored as it is, with no blank check
                    // before the save.
                    var pair = new SettingEntryDto
                    {
                        Key = "DatabaseCleanup",
                        Value = entry.Value
                    };

                    var isSaved = userAdminHelper.IsAdmin && await settingsHelper.InternalPost(_context, pair);
                    if (isSaved)
                    {
                        // The array is parsed only after a successful save, to build the audit
                        // text; each element adds one name to one of the two lists.
                        var dbCleanUpSettingsValue = JsonConvert.DeserializeObject<List<DatabaseCleanup>>(entry.Value?.Trim());
                        var enabledFlagNames = new List<string>();
                        var disabledFlagNames = new List<string>();
                        var userCulture = user.Culture;
                        foreach (var dbCleanup in dbCleanUpSettingsValue)
                        {
                            // Each flag is turned into a display name in the acting user's
                            // culture, so the audit text depends on who made the change.
                            var name = DatabaseCleanupHelper.CheckFlag(dbCleanup.SelectedDataFlag, userCulture);
                            // A Value of 0 counts as off; any other number, including a negative
                            // one, counts as on.
                            if (dbCleanup.Value == 0)
                            {
                                disabledFlagNames.Add(name);
                            }
                            else
                            {
                                enabledFlagNames.Add(name);
                            }
                        }

                        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                        // The order of tests matters. With no enabled names, which also covers an
                        // empty array, the action is AllClose; all enabled gives AllOpen; only a
                        // mix fills Details.
                        if (enabledFlagNames.Count == 0)
                        {
                            auditLog.AuditLogActionType = AuditLogActionType.DatabaseCleanupAllClose;
                        }
                        else if (disabledFlagNames.Count == 0)
                        {
                            auditLog.AuditLogActionType = AuditLogActionType.DatabaseCleanupAllOpen;
                        }
                        else
                        {
                            auditLog.AuditLogActionType = AuditLogActionType.DatabaseCleanupDetail;
                            // Example: items whose flags resolve to A with 1, B with 0 and C with
                            // 5 give Details "A,C|B", with enabled names before the pipe and
                            // disabled names after it.
                            auditLog.Details = $"{string.Join(",", enabledFlagNames)}" + "|" + $"{string.Join(",", disabledFlagNames)}";
                        }

                        await _context.CreateAuditLogAsync(auditLog, user);
                    }
                }
                else if (entry?.Key == "AutomaticSuperAgent")
                {
                    var pair = new SettingEntryDto
                    {
                        Key = "AutomaticSuperAgent",
                        Value = entry.Value
                    };

                    var isSaved = userAdminHelper.IsAdmin && await settingsHelper.InternalPost(_context, pair);
                    if (isSaved)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                        // The generic Modify action is used, so the raw value in Details is the
                        // only record of which change was made.
                        auditLog.AuditLogActionType = AuditLogActionType.Modify;
                        auditLog.Details = entry.Value;
                        await _context.CreateAuditLogAsync(auditLog, user);
                    }
                }
                else if (entry?.Key == "RequestSyncTimeInterval")
                {
                    // Positive integer required; "0", blank and negatives are skipped, and
                    // non-numeric text throws.
                    if (string.IsNullOrEmpty(entry.Value) || string.IsNullOrEmpty(entry.Value.Trim()) || int.Parse(entry.Value) <= 0) continue;

                    var pair = new SettingEntryDto
                    {
                        Key = "RequestSyncTimeInterval",
                        Value = entry.Value
                    };
                    if (settingForUser is not null)
                    {
                        var settingType = JsonConvert.DeserializeObject<SettingTypeForPartner>(settingForUser.Value);
                        if (settingType is not null)
                        {
                            // With an override row, only the JSON changes and appsettings.json is
                            // left alone, but isOk is still set below.
                            settingType.RequestSyncTimeInterval = int.Parse(entry.Value);
                            settingForUser.Value = JsonConvert.SerializeObject(settingType);
                            await _context.SaveChangesAsync();
                        }
                    }
                    else
                    {
                        var isSaved = false;
                        if (userAdminHelper.IsAdmin)
                        {
                            // An administrator's global change is also written into
                            // appsettings.json in the entry assembly's folder, as the raw string
                            // under Valvarel.RemoteSyncTimeInterval.
                            var appSettingsObject = AppSettingsHelper.GetAppSettingsObject();
                            string currentDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                            var appSettingsPath = Path.Combine(currentDir, "appsettings.json");

                            // If no settings object is returned, the file step is skipped, but the
                            // database save below still runs.
                            if (appSettingsObject != null)
                            {
                                appSettingsObject.Valvarel.RemoteSyncTimeInterval = entry.Value;

                                // With append set to false the file is truncated and fully
                                // replaced by the serialized object, so properties that object
                                // does not model are not written back.
                                using (StreamWriter outputFile = new StreamWriter(appSettingsPath, false))
                                {
                                    string json = JsonConvert.SerializeObject(appSettingsObject);
                                    outputFile.Write(json);
                                }
                            }

                            // The database save runs after the file write. A false result skips
                            // the audit record and leaves isOk unset for this entry.
                            isSaved = await settingsHelper.InternalPost(_context, pair);
                        }
                        else if (user.Role == UserRole.Partner)
                        {
                            var partnerSetting = new SettingTypeForPartner();
                            partnerSetting.ClientUninstallPassword = allsetting.ClientUninstallPassword;
                            partnerSetting.MaximumLocationHistory = allsetting.MaximumLocationHistory;
                            partnerSetting.MaxDayForNotConnectedDevicesToDelete = allsetting.MaxDayForNotConnectedDevicesToDelete;
                            partnerSetting.RequestSyncTimeInterval = int.Parse(entry.Value);
                            partnerSetting.RemoteCheckRequestTimeInterval = allsetting.RemoteCheckRequestTimeInterval;

                            var jsonToCreate = new SettingsForPartnerUser()
                            {
                                Id = Guid.NewGuid(),
                                CreatedByUserId = user.Id,
                                UserId = user.Id,
                                Value = JsonConvert.SerializeObject(partnerSetting)
                            };
                            await _context.SettingsForPartnerUser.AddAsync(jsonToCreate);
                            await _context.SaveChangesAsync();
                            isSaved = true;
                        }

                        if (!isSaved) continue;
                    }

                    auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                    auditLog.AuditLogActionType = AuditLogActionType.RequestSyncTimeInterval;
                    auditLog.Details = entry.Value;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    // isOk asks for the service restart after the loop. Every path that reaches
                    // here sets it, partners included, but the restart also needs the
                    // Administrator role.
                    isOk = true;
                }
                else if (entry?.Key == "RemoteCheckRequestTimeInterval")
                {
                    // Same positive-integer rule as RequestSyncTimeInterval.
                    if (string.IsNullOrEmpty(entry.Value) || string.IsNullOrEmpty(entry.Value.Trim()) || int.Parse(entry.Value) <= 0) continue;

                    var pair = new SettingEntryDto
                    {
                        Key = "RemoteCheckRequestTimeInterval",
                        Value = entry.Value
                    };
                    if (settingForUser is not null)
                    {
                        var settingType = JsonConvert.DeserializeObject<SettingTypeForPartner>(settingForUser.Value);
                        if (settingType is not null)
                        {
                            settingType.RemoteCheckRequestTimeInterval = int.Parse(entry.Value);
                            settingForUser.Value = JsonConvert.SerializeObject(settingType);
                            await _context.SaveChangesAsync();
                        }
                    }
                    else
                    {
                        var isSaved = false;
                        if (userAdminHelper.IsAdmin)
                        {
                            // Same steps as the sync-interval branch, but it writes
                            // Valvarel.RemoteCheckRequestTimeInterval into appsettings.json.
                            var appSettingsObject = AppSettingsHelper.GetAppSettingsObject();
                            string currentDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                            var appSettingsPath = Path.Combine(currentDir, "appsettings.json");

                            if (appSettingsObject != null)
                            {
                                appSettingsObject.Valvarel.RemoteCheckRequestTimeInterval = entry.Value;

                                using (StreamWriter outputFile = new StreamWriter(appSettingsPath, false))
                                {
                                    string json = JsonConvert.SerializeObject(appSettingsObject);
                                    outputFile.Write(json);
                                }
                            }

                            // The global database save follows the file write, as in the
                            // sync-interval branch.
                            isSaved = await settingsHelper.InternalPost(_context, pair);
                        }
                        else if (user.Role == UserRole.Partner)
                        {
                            var partnerSetting = new SettingTypeForPartner();
                            partnerSetting.ClientUninstallPassword = allsetting.ClientUninstallPassword;
                            partnerSetting.MaximumLocationHistory = allsetting.MaximumLocationHistory;
                            partnerSetting.MaxDayForNotConnectedDevicesToDelete = allsetting.MaxDayForNotConnectedDevicesToDelete;
                            partnerSetting.RequestSyncTimeInterval = allsetting.RequestSyncTimeInterval;
                            partnerSetting.RemoteCheckRequestTimeInterval = int.Parse(entry.Value);

                            var jsonToCreate = new SettingsForPartnerUser()
                            {
                                Id = Guid.NewGuid(),
                                CreatedByUserId = user.Id,
                                UserId = user.Id,
                                Value = JsonConvert.SerializeObject(partnerSetting)
                            };
                            await _context.SettingsForPartnerUser.AddAsync(jsonToCreate);
                            await _context.SaveChangesAsync();
                            isSaved = true;
                        }

                        if (!isSaved) continue;
                    }

                    auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                    auditLog.AuditLogActionType = AuditLogActionType.RemoteCheckRequestTimeInterval;
                    auditLog.Details = entry.Value;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    // Like the sync-interval branch, this asks for the restart after the batch.
                    isOk = true;
                }
                else
                {
                    // Keys with no branch above, including a null key, go to the Post overload
                    // that takes one SettingEntryDto. Its returned result is ignored, and no audit
                    // record is written in this method.
                    await Post(new SettingEntryDto { Key = entry.Key, Value = entry.Value });
                }
            }

            // Checked once after the loop, so several interval changes in one batch still cause a
            // single restart. The test uses user.Role, not the IsAdmin result.
            if (isOk && user.Role == UserRole.Administrator)
            {
                Helpers.ValvarelServiceHelper.RestartAgentService();
                // The agent service restart is called directly. The main service restart is handed
                // to WorkflowTaskScheduler with a three-second delay instead of being called
                // inline.
                WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(3), () => Helpers.ValvarelServiceHelper.RestartService(), true);
            }
            // The result is true on every path that reaches this line, so callers cannot tell
            // which entries were skipped.
            return Ok(true);
        }
    }
}
