/*
 * Keeps license records, installer catalogue rows, exclusion links and per-user partner settings
 * in step in the database. ManageRemoteLicense refreshes stored licenses, checking online ones
 * against the update host's license endpoint, and gathers the agent types they allow. It then
 * passes that list to ManageInstallers, which stages installer rows for operating system,
 * architecture and language combinations not yet in the database. DeleteInstallers undoes this
 * when a license goes away: it either moves the license's installers to another license covering
 * the same app type, or deletes the rows and their files under the offline installers folder. The
 * remaining methods store one setting value, link an exclusion to chosen devices and groups, and
 * write default partner settings as JSON, each working only through the ValvarelDbContext the
 * caller passes in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Models.Extensions;
using ExceptionHandler = weltaRel.ExceptionHandler.ExceptionHandler;
using ExceptionLanguage = weltaRel.ExceptionHandler.Models.Language;

namespace Valvarel.RemoteAdministrator.Helpers;

using Installer = Valvarel.RemoteAdministrator.Models.Installer;

/// <summary>
/// Holds no fields, so one instance can serve any number of calls; all state lives in the context
/// passed to each method.
/// </summary>
public class SettingsHelper
{
    /// <summary>
    /// With currentLicense given, only that license is processed; otherwise all stored licenses are
    /// loaded. Returns the processed list, or null as soon as one remote check throws. Licenses
    /// handled before the failure have already been saved, because each iteration calls
    /// SaveChangesAsync.
    /// </summary>
    public async Task<List<License>> ManageRemoteLicense(ValvarelDbContext dbContext, License currentLicense = null)
    {
        // Filled across the whole loop and never cleared, so each ManageInstallers call sees the
        // agent types gathered from this license and all earlier ones.
        var listOfFlags = new List<AgentType>();
        var licenses = new List<License>();
        // Overwritten with the current license's Id inside the loop before it is passed to
        // ManageInstallers.
        Guid? licenseId;

        if (currentLicense != null)
        {
            licenseId = currentLicense.Id;
            licenses.Add(currentLicense);
        }
        else
        {
            licenses = await dbContext.Licenses.ToListAsync();
        }

        foreach (var license in licenses)
        {
            // Remove only marks a keyless row as Deleted in the change tracker; the delete reaches
            // the database at the next SaveChangesAsync in this iteration.
            if (string.IsNullOrEmpty(license.LicenseKey))
            {
                dbContext.Licenses.Remove(license);
            }

            // Key and validity window are captured before the remote response can overwrite them
            // through ModifyLicenseWithRemoteLicense; the expiry block below writes these captured
            // values back.
            var licenseKey = license.LicenseKey;
            var licenseActivationTime = license.ActivateTime;
            var licenseExpireTime = license.ExpireTime;

            licenseId = license.Id;

            // Online licenses take their app type from the remote answer; offline licenses use the
            // AppType already stored on the row.
            if (!license.OfflineLicense)
            {
                try
                {
                    // A new client is created for each license and disposed when the try block
                    // ends.
                    using var client = HttpClientFactory.Create();
                    // The key is placed in the path, so key ABC gives {update
                    // url}/api/Licenses/v1/ABC/checkLicenseForRemote.
                    var url = $"{ValvarelWebHost.GetUpdateUrl()}/api/Licenses/v1/{license.LicenseKey}/checkLicenseForRemote";

                    // The HTTP status code is not checked; whatever body comes back goes to the
                    // deserializer, and a body that is not valid JSON throws into the catch below.
                    var response = await client.GetAsync(url);
                    var resultContent = await response.Content.ReadAsStringAsync();

                    var licenseResult = JsonConvert.DeserializeObject<RemoteAdminLicenseResponse>(resultContent);
                    // With a null result, the license's status and fields stay as they were and no
                    // agent types are added for it.
                    if (licenseResult is not null)
                    {
                        // A false LicenseResult marks the license Canceled and leaves its other
                        // fields alone; a true one copies the remote data in, then marks it
                        // Approved.
                        if (!licenseResult.LicenseResult)
                        {
                            license.Status = LicenseStatus.Canceled;
                        }
                        else
                        {
                            license.ModifyLicenseWithRemoteLicense(licenseResult);

                            license.Status = LicenseStatus.Approved;
                        }

                        // MacAgent is added at most once, guarded by Contains. ServerAgentTool is
                        // appended without a check, so with three online licenses the list holds
                        // it three times.
                        if (licenseResult.AppType.HasFlag(AppTypeFlag.Mac) && !listOfFlags.Contains(AgentType.MacAgent))
                        {
                            listOfFlags.Add(AgentType.MacAgent);
                        }

                        listOfFlags.Add(AgentType.ServerAgentTool);

                        // Saving here, per license, makes the status change persist even if a
                        // later license's request fails.
                        await dbContext.SaveChangesAsync();
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHandler.GetExceptionMessage(ex, ExceptionLanguage.Turkish);
                    // A network, HTTP or JSON failure ends the whole run, so licenses later in the
                    // list are not processed or saved.
                    return null;
                }
            }
            else
            {
                // Same agent-type rules as the online path, applied to the stored AppType.
                if (license.AppType.HasFlag(AppTypeFlag.Mac) && !listOfFlags.Contains(AgentType.MacAgent))
                {
                    listOfFlags.Add(AgentType.MacAgent);
                }

                listOfFlags.Add(AgentType.ServerAgentTool);
            }


            // Runs when the license has no expiry or its expiry is now or in the past, judged
            // after any remote update. The key and both times are reset to the values captured at
            // the top of the iteration, then saved.
            if (license.ExpireTime is null || license.ExpireTime <= DateTime.UtcNow)
            {
                license.ActivateTime = licenseActivationTime;
                license.ExpireTime = licenseExpireTime;
                license.LicenseKey = licenseKey;
                licenseId = license.Id;
                await dbContext.SaveChangesAsync();
            }

            // licenseId becomes the LicenseId of every installer row staged in this pass.
            await ManageInstallers(dbContext, listOfFlags, licenseId);

            await dbContext.SaveChangesAsync();
        }

        return licenses;
    }


    /// <summary>
    /// Each block asks the database whether a row with a given operating system value and agent
    /// type exists, and only if not, stages new rows when agentTypes allows. Nothing is saved here,
    /// so the existence checks see only committed rows and not rows staged earlier in the same
    /// call; the caller's SaveChangesAsync commits them.
    /// </summary>
    public async Task ManageInstallers(ValvarelDbContext dbContext, List<AgentType> agentTypes, Guid? licenseId)
    {
        // The macOS MacAgent pair, English and Turkish, both AArch64, is staged only when the list
        // contains MacAgent.
        if (!dbContext.Installers.Any(x => x.ValvarelOperatingSystem == ValvarelOperatingSystemFlag.MacOS
                                           && x.AgentType == AgentType.MacAgent))
        {
            if (agentTypes.Any(x => x == AgentType.MacAgent))
                dbContext.Installers.Add(new Installer
                {
                    AgentType = AgentType.MacAgent,
                    Architecture = DeviceArchitecture.AArch64,
                    ValvarelOperatingSystem = ValvarelOperatingSystemFlag.MacOS,
                    Language = Language.English,
                    LicenseId = licenseId
                });

            if (agentTypes.Any(x => x == AgentType.MacAgent))
                dbContext.Installers.Add(new Installer
                {
                    AgentType = AgentType.MacAgent,
                    Architecture = DeviceArchitecture.AArch64,
                    ValvarelOperatingSystem = ValvarelOperatingSystemFlag.MacOS,
                    Language = Language.Turkish,
                    LicenseId = licenseId
                });
        }

        // For ServerAgentTool on macOS only a Turkish AArch64 row is staged.
        if (!dbContext.Installers.Any(x => x.ValvarelOperatingSystem == ValvarelOperatingSystemFlag.MacOS
                                           && x.AgentType == AgentType.ServerAgentTool))
        {
            if (agentTypes.Any(x => x == AgentType.ServerAgentTool))
                dbContext.Installers.Add(new Installer
                {
                    AgentType = AgentType.ServerAgentTool,
                    Architecture = DeviceArchitecture.AArch64,
                    ValvarelOperatingSystem = ValvarelOperatingSystemFlag.MacOS,
                    Language = Language.Turkish,
                    LicenseId = licenseId
                });
        }

        // The operating system value is compared with ==, so an existing row whose value combines
        // Windows with other flags does not count as a match here.
        if (!dbContext.Installers.Any(x => x.ValvarelOperatingSystem == ValvarelOperatingSystemFlag.Windows
                                           && x.AgentType == AgentType.ServerAgentTool))
        {
            if (agentTypes.Any(x => x == AgentType.ServerAgentTool))
            {
                // Four Windows rows: AArch64 and Arm, each in Turkish and English.
                dbContext.Installers.Add(new Installer
                {
                    AgentType = AgentType.ServerAgentTool,
                    Architecture = DeviceArchitecture.AArch64,
                    ValvarelOperatingSystem = ValvarelOperatingSystemFlag.Windows,
                    Language = Language.Turkish,
                    LicenseId = licenseId
                });

                dbContext.Installers.Add(new Installer
                {
                    AgentType = AgentType.ServerAgentTool,
                    Architecture = DeviceArchitecture.AArch64,
                    ValvarelOperatingSystem = ValvarelOperatingSystemFlag.Windows,
                    Language = Language.English,
                    LicenseId = licenseId
                });

                dbContext.Installers.Add(new Installer
                {
                    AgentType = AgentType.ServerAgentTool,
                    Architecture = DeviceArchitecture.Arm,
                    ValvarelOperatingSystem = ValvarelOperatingSystemFlag.Windows,
                    Language = Language.Turkish,
                    LicenseId = licenseId
                });

                dbContext.Installers.Add(new Installer
                {
                    AgentType = AgentType.ServerAgentTool,
                    Architecture = DeviceArchitecture.Arm,
                    ValvarelOperatingSystem = ValvarelOperatingSystemFlag.Windows,
                    Language = Language.English,
                    LicenseId = licenseId
                });
            }
        }

        // Matches only the exact four-flag value. The Arm rows below leave out Pardus, so only the
        // AArch64 rows carry the value this check looks for.
        if (!dbContext.Installers.Any(x => x.ValvarelOperatingSystem == (ValvarelOperatingSystemFlag.WindowsServer
                                                                       | ValvarelOperatingSystemFlag.Ubuntu
                                                                       | ValvarelOperatingSystemFlag.Linux
                                                                       | ValvarelOperatingSystemFlag.Pardus)
                                           && x.AgentType == AgentType.ServerAgentTool))
        {
            if (agentTypes.Any(x => x == AgentType.ServerAgentTool))
            {
                dbContext.Installers.Add(new Installer
                {
                    AgentType = AgentType.ServerAgentTool,
                    Architecture = DeviceArchitecture.AArch64,
                    ValvarelOperatingSystem = (ValvarelOperatingSystemFlag.WindowsServer
                                            | ValvarelOperatingSystemFlag.Ubuntu
                                            | ValvarelOperatingSystemFlag.Linux
                                            | ValvarelOperatingSystemFlag.Pardus),
                    Language = Language.Turkish,
                    LicenseId = licenseId
                });

                dbContext.Installers.Add(new Installer
                {
                    AgentType = AgentType.ServerAgentTool,
                    Architecture = DeviceArchitecture.AArch64,
                    ValvarelOperatingSystem = (ValvarelOperatingSystemFlag.WindowsServer
                                            | ValvarelOperatingSystemFlag.Ubuntu
                                            | ValvarelOperatingSystemFlag.Linux
                                            | ValvarelOperatingSystemFlag.Pardus),
                    Language = Language.English,
                    LicenseId = licenseId
                });

                dbContext.Installers.Add(new Installer
                {
                    AgentType = AgentType.ServerAgentTool,
                    Architecture = DeviceArchitecture.Arm,
                    ValvarelOperatingSystem = (ValvarelOperatingSystemFlag.WindowsServer
                                            | ValvarelOperatingSystemFlag.Ubuntu
                                            | ValvarelOperatingSystemFlag.Linux),
                    Language = Language.Turkish,
                    LicenseId = licenseId
                });

                dbContext.Installers.Add(new Installer
                {
                    AgentType = AgentType.ServerAgentTool,
                    Architecture = DeviceArchitecture.Arm,
                    ValvarelOperatingSystem = (ValvarelOperatingSystemFlag.WindowsServer
                                            | ValvarelOperatingSystemFlag.Ubuntu
                                            | ValvarelOperatingSystemFlag.Linux),
                    Language = Language.English,
                    LicenseId = licenseId
                });
            }
        }

        // The guard tests the same four-flag value as the block above, not Chromebook, so this
        // Turkish AArch64 Chromebook row is staged exactly when that block stages its rows.
        if (!dbContext.Installers.Any(x => x.ValvarelOperatingSystem == (ValvarelOperatingSystemFlag.WindowsServer
                                                                       | ValvarelOperatingSystemFlag.Ubuntu
                                                                       | ValvarelOperatingSystemFlag.Linux
                                                                       | ValvarelOperatingSystemFlag.Pardus)
                                           && x.AgentType == AgentType.ServerAgentTool))
        {
            if (agentTypes.Any(x => x == AgentType.ServerAgentTool))
            {
                dbContext.Installers.Add(new Installer
                {
                    AgentType = AgentType.ServerAgentTool,
                    Architecture = DeviceArchitecture.AArch64,
                    ValvarelOperatingSystem = ValvarelOperatingSystemFlag.Chromebook,
                    Language = Language.Turkish,
                    LicenseId = licenseId
                });
            }
        }

        // Generic pass for each entry in agentTypes, duplicates included. HasFlag here matches any
        // committed row whose operating system value includes the flag, combined values too.
        foreach (var agentType in agentTypes)
        {
            if (
                !dbContext.Installers.Any(x => x.ValvarelOperatingSystem.HasFlag(ValvarelOperatingSystemFlag.Windows)
                                               && x.AgentType == agentType))
            {
                // Windows set for this agent type: Arm and AArch64, each in Turkish and English.
                dbContext.Installers.Add(new Installer
                {
                    AgentType = agentType,
                    Architecture = DeviceArchitecture.Arm,
                    ValvarelOperatingSystem = ValvarelOperatingSystemFlag.Windows,
                    Language = Language.Turkish,
                    LicenseId = licenseId
                });
                dbContext.Installers.Add(new Installer
                {
                    AgentType = agentType,
                    Architecture = DeviceArchitecture.AArch64,
                    ValvarelOperatingSystem = ValvarelOperatingSystemFlag.Windows,
                    Language = Language.Turkish,
                    LicenseId = licenseId
                });

                dbContext.Installers.Add(new Installer
                {
                    AgentType = agentType,
                    Architecture = DeviceArchitecture.Arm,
                    ValvarelOperatingSystem = ValvarelOperatingSystemFlag.Windows,
                    Language = Language.English,
                    LicenseId = licenseId
                });
                dbContext.Installers.Add(new Installer
                {
                    AgentType = agentType,
                    Architecture = DeviceArchitecture.AArch64,
                    ValvarelOperatingSystem = ValvarelOperatingSystemFlag.Windows,
                    Language = Language.English,
                    LicenseId = licenseId
                });
            }

            // Linux-family set. The Arm rows carry WindowsServer|Ubuntu|Linux, while the AArch64
            // rows also include Pardus.
            if (!dbContext.Installers.Any(x => x.ValvarelOperatingSystem.HasFlag(ValvarelOperatingSystemFlag.Linux)
                                               && x.AgentType == agentType))
            {
                dbContext.Installers.Add(new Installer
                {
                    AgentType = agentType,
                    Architecture = DeviceArchitecture.Arm,
                    ValvarelOperatingSystem = (ValvarelOperatingSystemFlag.WindowsServer | ValvarelOperatingSystemFlag.Ubuntu | ValvarelOperatingSystemFlag.Linux),
                    Language = Language.Turkish,
                    LicenseId = licenseId
                });
                dbContext.Installers.Add(new Installer
                {
                    AgentType = agentType,
                    Architecture = DeviceArchitecture.AArch64,
                    ValvarelOperatingSystem = (ValvarelOperatingSystemFlag.WindowsServer | ValvarelOperatingSystemFlag.Ubuntu | ValvarelOperatingSystemFlag.Linux | ValvarelOperatingSystemFlag.Pardus),
                    Language = Language.Turkish,
                    LicenseId = licenseId
                });
                dbContext.Installers.Add(new Installer
                {
                    AgentType = agentType,
                    Architecture = DeviceArchitecture.Arm,
                    ValvarelOperatingSystem = (ValvarelOperatingSystemFlag.WindowsServer | ValvarelOperatingSystemFlag.Ubuntu | ValvarelOperatingSystemFlag.Linux),
                    Language = Language.English,
                    LicenseId = licenseId
                });
                dbContext.Installers.Add(new Installer
                {
                    AgentType = agentType,
                    Architecture = DeviceArchitecture.AArch64,
                    ValvarelOperatingSystem = (ValvarelOperatingSystemFlag.WindowsServer | ValvarelOperatingSystemFlag.Ubuntu | ValvarelOperatingSystemFlag.Linux | ValvarelOperatingSystemFlag.Pardus),
                    Language = Language.English,
                    LicenseId = licenseId
                });
            }
        }
    }

    /// <summary>
    /// Loads all installer rows into memory first; that snapshot feeds both the per-license
    /// handling and the agent-tool cleanup below.
    /// </summary>
    public async Task DeleteInstallers(ValvarelDbContext dbContext, Guid licenseId, AppTypeFlag appType)
    {
        var installers = dbContext.Installers.ToList();
        // Installer files are named by installer Id under OfflineInstallersPath, e.g. Id 1b2c…
        // maps to Path.Combine(folder, "1b2c…").
        var installersToRemove = installers.Where(x => x.LicenseId == licenseId).ToList();

        // Computed before any change: true when any license other than licenseId exists, whatever
        // its AppType.
        var hasOtherLicense = dbContext.Licenses.Any(x => x.Id != licenseId);
        // Finds another license whose AppType contains all bits of appType; e.g. a license with
        // Mac plus other flags matches appType Mac. With appType zero, HasFlag is true for every
        // license.
        var license = await dbContext.Licenses.FirstOrDefaultAsync(x => x.Id != licenseId && x.AppType.HasFlag(appType));
        if (license is null)
        {
            // No covering license: each file is deleted if present, then the rows are marked for
            // removal.
            foreach (var installer in installersToRemove)
            {
                var filePath = Path.Combine(ValvarelWebHost.OfflineInstallersPath(), installer.Id.ToString());

                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }

            dbContext.Installers.RemoveRange(installersToRemove);
        }
        else
        {
            // A covering license exists, so the installers and their files are kept and reassigned
            // to that license.
            foreach (var installer in installersToRemove)
            {
                installer.LicenseId = license.Id;
            }
        }

        // Commits the removal or reassignment before the agent-tool cleanup decides anything.
        dbContext.SaveChanges();
        // With no other license at all, every ServerAgentTool row in the snapshot is deleted along
        // with its file, not only rows of this license.
        if (!hasOtherLicense)
        {
            // Deferred LINQ over the in-memory snapshot; it is enumerated by Any, foreach and
            // RemoveRange, each time giving the same rows.
            var installersAgentTool = installers.Where(x =>
                x.AgentType == AgentType.ServerAgentTool);
            if (installersAgentTool.Any())
            {
                foreach (var installer in installersAgentTool)
                {
                    var filePath = Path.Combine(ValvarelWebHost.OfflineInstallersPath(), installer.Id.ToString());

                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }

                dbContext.Installers.RemoveRange(installersAgentTool);
                await dbContext.SaveChangesAsync();
            }
        }
    }

    /// <summary>
    /// Returns false for a null entry, an empty key, or a value that is null, empty or whitespace.
    /// Otherwise it stores the trimmed value and saves, e.g. " 30 " is stored as "30".
    /// </summary>
    public async Task<bool> InternalPost(ValvarelDbContext dbContext, SettingEntryDto entry)
    {
        if (!string.IsNullOrEmpty(entry?.Key))
        {
            if (string.IsNullOrEmpty(entry.Value?.Trim()))
            {
                return false;
            }

            await dbContext.SetSettingValueAsync(entry.Key, entry.Value.Trim());
            await dbContext.SaveChangesAsync();
            return true;
        }

        return false;
    }

    /// <summary>
    /// With excludedItemId null or Guid.Empty, a new exclusion named entryValue is built; otherwise
    /// the existing Id is linked and entryValue and excludeType are not used. Nothing is saved
    /// here, so the caller must call SaveChangesAsync.
    /// </summary>
    public static async Task AddExcludePathAndExtension(ValvarelDbContext dbContext, string excludeType, string entryValue, ExcludedInfo excludeHelper, Guid? excludedItemId = null)
    {
        ExcludePathAndExtension excludePathAndExtension = null;

        if (excludedItemId is null || excludedItemId == Guid.Empty)
        {
            excludePathAndExtension = new ExcludePathAndExtension
            {
                Id = Guid.NewGuid(),
                ExcludeName = entryValue,
                CreationTime = DateTime.UtcNow,
                ExcludeType = excludeType
            };
        }

        // Only devices found in the database get a link row; selected ids with no matching device
        // are skipped.
        var devices = await dbContext.Devices.Where(x => excludeHelper.SelectedDevices.Any(v => v == x.Id))
            .ToListAsync();
        foreach (var device in devices)
        {
            var deviceExcludeItem = new DeviceExcludedItemEntry
            {
                Id = Guid.NewGuid(),
                DeviceId = device.Id,
                ExcludePathAndExtensionId = excludePathAndExtension?.Id ?? (Guid)excludedItemId,
                CreationTime = DateTime.UtcNow
            };


            dbContext.DeviceExcludedItemList.AddRange(deviceExcludeItem);
        }

        // Groups are matched the same way as devices, one link row per group that exists.
        var groups = await dbContext.Groups.Where(x => excludeHelper.SelectedGroups.Any(v => v == x.Id)).ToListAsync();
        foreach (var group in groups)
        {
            var groupExcludeItem = new GroupExcludedItemEntry
            {
                Id = Guid.NewGuid(),
                GroupId = group.Id,
                ExcludePathAndExtensionId = excludePathAndExtension?.Id ?? (Guid)excludedItemId,
                CreationTime = DateTime.UtcNow
            };

            dbContext.GroupExcludedItemList.AddRange(groupExcludeItem);
        }

        // Only a newly built exclusion is added; an existing one is referenced by Id alone.
        if (excludePathAndExtension is not null)
            dbContext.ExcludePathAndExtensions.Add(excludePathAndExtension);
    }

    /// <summary>
    /// Finds or creates the user's SettingsForPartnerUser row, overwrites its Value with defaults,
    /// saves, then calls SaveDashboardDaily.CheckSaveTimeForUsers. Any values the row held before
    /// are replaced.
    /// </summary>
    public static void AddSettingsForPartnerUserData(ValvarelDbContext dbContext, User user)
    {
        // True means the row came from the database and is tracked, so changing Value is enough;
        // false means a new row that must be added.
        var settingAdded = true;
        var settingsForPartnerUser = dbContext.SettingsForPartnerUser.FirstOrDefault(x => x.UserId == user.Id);
        if (settingsForPartnerUser is null)
        {
            settingAdded = false;
            settingsForPartnerUser = new SettingsForPartnerUser();
            settingsForPartnerUser.UserId = user.Id;
        }

        // Defaults come from GeneralVariables constants and ValvarelWebHost intervals; the
        // uninstall password and dashboard field start empty.
        var setting = new SettingTypeForPartner();
        setting.ClientUninstallPassword = String.Empty;
        setting.MaximumLocationHistory = GeneralVariables.MaximumLocationHistoryCountRestore;
        setting.MaxDayForNotConnectedDevicesToDelete = GeneralVariables.MaxDayForNotConnectedDevicesToDelete;
        setting.MaxInactivityDays = GeneralVariables.MaxInactivityDays;
        setting.RequestSyncTimeInterval = ValvarelWebHost.RemoteSyncTimeInterval();
        setting.RemoteCheckRequestTimeInterval = ValvarelWebHost.RemoteCheckRequestTimeInterval();
        setting.DashboardLastThirtyDays = String.Empty;
        // The whole settings object is kept as one JSON string in Value.
        settingsForPartnerUser.Value = JsonConvert.SerializeObject(setting);

        if (!settingAdded)
        {
            dbContext.SettingsForPartnerUser.Add(settingsForPartnerUser);
        }

        // Saved before CheckSaveTimeForUsers runs, so the new settings are committed when it
        // starts.
        dbContext.SaveChanges();
        SaveDashboardDaily.CheckSaveTimeForUsers();
    }
}
