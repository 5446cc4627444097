/*
 * Finds devices that have not been seen for longer than a configured number of days and schedules
 * them for removal. Devices whose group has no owning user are checked against a global setting,
 * and devices in owned groups against that owner's partner settings. When a group's reseller type
 * is AnotherUser, a permitted partner's settings are used instead. Each expired device has its
 * agents set to RemovePlanned and its id passed to RemoveDevicesHelper.Enqueue. Any exception is
 * handed to the exception handler and not rethrown.
 */
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Models;
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Extensions;
using weltaRel.ExceptionHandler.Models;
using Language = weltaRel.ExceptionHandler.Models.Language;

namespace Valvarel.RemoteAdministrator.Helpers;

public partial class DevicesHelper
{
    public async Task DevicesExpirationDate()
    {
        try
        {
            var connectionString = ValvarelWebHost.ConnectionString();
            // With no connection string the method returns without touching any device.
            if (string.IsNullOrEmpty(connectionString))
                return;

            DbContextOptionsBuilder<ValvarelDbContext> dbContextOptionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
            dbContextOptionsBuilder.UseCustomContextOptionBuilder(connectionString);
            // Both passes share this one context, which is disposed when the method ends.
            using var dbContext = new ValvarelDbContext(dbContextOptionsBuilder.Options);

            // This list only decides whether the first pass runs; the devices are queried again
            // below with their agents loaded.
            var devices = await dbContext.Devices.Include(x => x.Group).Where(x => x.Group.UserId == null).ToListAsync();
            if (devices.Any())
            {
                int maxDay;
                // A missing key or a non-integer value falls back to the default in
                // GeneralVariables.
                if (!int.TryParse(dbContext.Settings.FirstOrDefault(x => x.Key == "MaxDayForNotConnectedDevicesToDelete")?.Value, out maxDay))
                {
                    maxDay = GeneralVariables.MaxDayForNotConnectedDevicesToDelete;
                }
                // Zero or a negative value turns off expiry for devices in unowned groups.
                if (maxDay > 0)
                {
                    var now = DateTime.UtcNow;
                    // With maxDay 30 the cutoff is 30 days before now, so a device last seen 31
                    // days ago qualifies.
                    var dayBeforeMaxDay = now.AddDays(-1 * maxDay);
                    // Devices whose LastSeenTime is still DateTime.MinValue are skipped.
                    var notConnectedDevices = await dbContext.Devices.Include(x => x.Agents).Where(x => x.Group.UserId == null && x.LastSeenTime != DateTime.MinValue && x.LastSeenTime < dayBeforeMaxDay).ToListAsync();
                    bool isSaveChanges = false;
                    foreach (var device in notConnectedDevices)
                    {
                        if (device.Agents.Any())
                        {
                            foreach (var agent in device.Agents)
                            {
                                agent.State = AgentState.RemovePlanned;
                            }
                            isSaveChanges = true;
                        }
                        // A device is enqueued even when it has no agents; the save below runs
                        // only if an agent state changed.
                        RemoveDevicesHelper.Enqueue(device.Id);
                    }
                    if (isSaveChanges)
                        await dbContext.SaveChangesAsync();
                }
            }

            var devicesForPartner = await dbContext.Devices.Include(x => x.Group).Include(x => x.Agents).Where(x => x.Group.UserId != null).ToListAsync();
            if (devicesForPartner != null)
            {
                var settingsForPartnerUser = await dbContext.SettingsForPartnerUser.ToListAsync();
                foreach (var partnerDevice in devicesForPartner)
                {
                    var permitedGroupUsers = await dbContext.PermittedGroups.Where(x => x.GroupId == partnerDevice.GroupId).Select(x => x.UserId).ToListAsync();
                    // Value cannot be null here because the query kept only groups with a UserId.
                    var userId = partnerDevice.Group.UserId.Value;
                    if (partnerDevice.Group.ResellerType == ResellerType.AnotherUser)
                    {
                        // The first permitted user with the Partner role replaces the owner for
                        // the settings lookup; if there is none, the owner's settings are used.
                        var reseller = await dbContext.Users.FirstOrDefaultAsync(x => permitedGroupUsers.Contains(x.Id) && x.Role == UserRole.Partner);
                        if (reseller != null)
                            userId = reseller.Id;
                    }
                    // Without a settings entry for that user, the device never expires.
                    var setting = settingsForPartnerUser.FirstOrDefault(x => x.UserId == userId);
                    if (setting != null)
                    {
                        // The stored setting is a JSON object holding this user's limits.
                        var settingType = Newtonsoft.Json.JsonConvert.DeserializeObject<SettingTypeForPartner>(setting.Value);
                        var maxDay = settingType.MaxDayForNotConnectedDevicesToDelete;
                        // A limit of zero or less leaves this device alone.
                        if (maxDay <= 0)
                            continue;

                        var now = DateTime.UtcNow;
                        var dayBeforeMaxDay = now.AddDays(-1 * maxDay);
                        if (partnerDevice.LastSeenTime != DateTime.MinValue && partnerDevice.LastSeenTime < dayBeforeMaxDay)
                        {
                            bool isSaveChanges = false;
                            if (partnerDevice.Agents.Any())
                            {
                                foreach (var agent in partnerDevice.Agents)
                                {
                                    agent.State = AgentState.RemovePlanned;
                                }
                                isSaveChanges = true;
                            }
                            RemoveDevicesHelper.Enqueue(partnerDevice.Id);
                            // Changes are saved once per expired device.
                            if (isSaveChanges)
                                await dbContext.SaveChangesAsync();
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The handler's returned message is discarded, so the method ends normally after a
            // failure.
            weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(ex, Language.English);
        }
    }
}
