/*
 * Turns hardware and external-media events reported by agents into in-app notifications for
 * subscribed users, and forwards each matching notification setting to syslog and email. For
 * hardware, CreateDeviceMemory compares a device's stored hardware with a fresh snapshot to build
 * one change record. CheckHardwareChangeForNotifications then trims that record for each
 * notification setting and either adds a new unread notification for each user or appends the
 * device to that user's existing unread one. CheckExternalMediaForNotifications follows the same
 * per-user add-or-touch path with no payload. Both stage their changes on the shared DbContext,
 * save once at the end, and call SendEmailAndSyslog, which reads the syslog and mail settings
 * through the same context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Common.Security;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using ValvarelDevice = Valvarel.RemoteAdministrator.Models.Device;
using ValvarelDeviceMemory = Valvarel.RemoteAdministrator.Models.DeviceMemory;
using ValvarelDeviceSnapshot = Valvarel.RemoteAdministrator.Models.DataContracts.DeviceSnapshot;
using ValvarelDevicesHardwareMemoryList = Valvarel.RemoteAdministrator.Models.DevicesHardwareMemoryList;
using ValvarelMemoryData = Valvarel.RemoteAdministrator.Models.MemoryData;
using ValvarelSettingEntryDto = Valvarel.RemoteAdministrator.AgentService.Models.DataContracts.SettingEntryDto;
using NetworkAdapterDto = Valvarel.RemoteAdministrator.Models.DataContracts.NetworkAdapterDto;
using StorageDiskDto = Valvarel.RemoteAdministrator.Models.DataContracts.StorageDiskDto;

namespace Valvarel.RemoteAdministrator.AgentService.Helpers
{
    public class NotificationHelper
    {
        /// <summary>
        /// Syslog and email are driven by separate flags, so a setting can use either one, both or
        /// neither. The method is async void, so callers cannot await it, and the two check methods
        /// call it and carry on with their loops.
        /// </summary>
        public static async void SendEmailAndSyslog(ValvarelDbContext dbContext, NotificationSetting notificationSetting)
        {
            if (notificationSetting.NotificationSettingsFlag.HasFlag(NotificationSettingsFlag.IsSyslog))
            {
                var configuration = await dbContext.ValvarelServers
                    .FirstOrDefaultAsync(x => x.Type == ValvarelServerType.LogServer);

                // The source identifier is read from the settings table and passed on as is. It is
                // null when no row has that key.
                var sysLogLogSourceIdentifler = dbContext.Settings.FirstOrDefault(x => x.Key == "SyslogLogSourceIdentifler")?.Value;

                // Syslog export needs both a log-server entry and its ExportLogsToSyslog switch;
                // otherwise the syslog step is skipped silently.
                if (configuration != null && configuration.ExportLogsToSyslog)
                {
                    SyslogHelper.sendNotification(notificationSetting, configuration, sysLogLogSourceIdentifler);
                }
            }

            if (!notificationSetting.NotificationSettingsFlag.HasFlag(NotificationSettingsFlag.IsEmail))
            {
                return;
            }

            var ccList = new List<string>();
            var bccList = new List<string>();

            if (!string.IsNullOrEmpty(notificationSetting.BccList))
            {
                bccList = notificationSetting.BccList.Split(",").ToList();
            }

            if (!string.IsNullOrEmpty(notificationSetting.CcList))
            {
                ccList = notificationSetting.CcList.Split(",").ToList();
            }

            // These defaults are assigned onto the setting object that was passed in, not onto a
            // copy, so they stay on it for every later use of that object.
            if (string.IsNullOrEmpty(notificationSetting.MailSubject))
            {
                notificationSetting.MailSubject = "LansaRa Security Center";
            }

            if (string.IsNullOrEmpty(notificationSetting.MailContent))
            {
                notificationSetting.MailContent = notificationSetting.Message;
            }
            
            var mailInformation =
                  dbContext.Settings.FirstOrDefault(x => x.Key == "MailInformation");

            // Stored mail settings are JSON. MailSender's defaults are set from them, with the
            // password decrypted and the mail address used both as the account and as the sender.
            if (mailInformation != null && !string.IsNullOrEmpty(mailInformation.Value))
            {
                var currentMailInformation =
                JsonConvert.DeserializeObject<MailInformation>(mailInformation.Value);

                MailSender.SetDefaults(currentMailInformation.MailServer, currentMailInformation.MailAddress,
                    StringEncryptor.Decrypt(currentMailInformation.MailPassword, "ENCRYPTION_KEY_PLACEHOLDER"), currentMailInformation.MailAddress, currentMailInformation.Ssl,
                    currentMailInformation.Port);
            }
            else
            {
                // With no usable mail settings, an empty JSON template is written and saved at
                // once, so an administrator has a row to fill in. If the row exists but its value
                // is empty, the template overwrites it and mailInformation stays non-null.
                var newMailingInformationEntry = new ValvarelSettingEntryDto()
                {
                    Key = "MailInformation",
                    Value = "{\"MailServer\":\"\",\"MailAddress\":\"\",\"MailPassword\":\"\",\"Ssl\":false,\"Port\":0}"
                };
                
                dbContext.SetSettingValue(newMailingInformationEntry.Key, newMailingInformationEntry.Value.Trim());
                dbContext.SaveChanges();
            }

            // When the row was missing, mailInformation is still null here, so no mail is sent on
            // this call. A mail also needs a MailTo value.
            if (mailInformation != null && !string.IsNullOrEmpty(notificationSetting.MailTo))
            {
                await MailSender.SendAsync(notificationSetting.MailTo, notificationSetting.MailSubject,
                    notificationSetting.MailContent, null, ccList, bccList);
            }
        }
        /// <summary>
        /// Devices created within the last ten minutes and snapshots flagged as a new agent are
        /// skipped, so the first inventory of a device raises no hardware alert.
        /// </summary>
        public static async Task CheckHardwareChangeForNotifications(ValvarelDbContext dbContext, ValvarelDevice agentDevice, ValvarelDeviceSnapshot deviceSnapshot)
        {
            if (deviceSnapshot == null || agentDevice.CreationTime > GeneralVariables.GetTenMinutesAgo() || deviceSnapshot.IsNewAgent)
            {
                return;
            }
            // The version of the first agent decides whether CPU comparison applies (above 535).
            // It stays 0 if no version is read.
            var version = 0;
            if (agentDevice.Agents.Select(x => x.AntivirusEngineVersion) != null)
            {
                version = DevicesModelHelper.GetAgentVersion(agentDevice.Agents.FirstOrDefault());
            }
            
            // HardwareChangeWarning selects the active hardware-change notification settings.
            var notifications = await dbContext.NotificationSettings
                .Where(x => x.IsActive && x.Type == NotificationType.HardwareChangeWarning)
                .ToListAsync();

            if (notifications == null || !notifications.Any()) return;

            // One change record is built and shared by every setting in the loop below. Parts
            // nulled for one setting are not restored, so later settings in the list see the
            // trimmed record.
            var deviceMemory = CreateDeviceMemory(agentDevice,  deviceSnapshot);

            if (deviceMemory is null) { return; }

            foreach (var notificationSetting in notifications)
            {
                if (!notificationSetting.NotificationSettingsFlag.HasFlag(NotificationSettingsFlag.IsMemoryChange))
                {
                    deviceMemory.Memory = null;
                }
                if (!notificationSetting.NotificationSettingsFlag.HasFlag(NotificationSettingsFlag.IsStorageDiskChange))
                {
                    deviceMemory.Storages = null;
                }
                if (!notificationSetting.NotificationSettingsFlag.HasFlag(NotificationSettingsFlag.IsNetworkAdapterChangeActive))
                {
                    deviceMemory.NetworkAdapters = null;
                }
                // The CPU part is dropped when the setting does not watch CPUs, or when the
                // version is above 535 and no CPU change was found. The flag is cleared too, so
                // the check below does not count it.
                if (!notificationSetting.NotificationSettingsFlag.HasFlag(NotificationSettingsFlag.IsCpuChangeActive) || (!deviceMemory.isCpuChange && version > 535))
                {
                    deviceMemory.DeviceCpu = null;
                    deviceMemory.isCpuChange = false;
                }
                // With no CPU change, the setting is skipped unless some adapter or disk entry has
                // a status other than Undefined or a memory change is still present.
                if (!deviceMemory.isCpuChange)
                {
                    // Example: no CPU change, adapter and disk lists empty or null, and Memory
                    // null (unchanged RAM) means nothing is left to report for this setting, so
                    // neither users nor email and syslog are touched.
                    if ((deviceMemory.NetworkAdapters == null || !deviceMemory.NetworkAdapters.Any(x => x.HardwareDataStatus != HardwareDataStatus.Undefined)) &&
                        (deviceMemory.Storages == null || !deviceMemory.Storages.Any(x => x.HardwareDataStatus != HardwareDataStatus.Undefined)) &&
                        deviceMemory.Memory == null
                       )
                    {
                        continue;
                    }
                }

                var userNotifications = dbContext.UserNotifications
                    .Where(x => x.NotificationSettingId == notificationSetting.Id);

                foreach (var userNotification in userNotifications)
                {
                    var user = await dbContext.Users.Include(x => x.PermittedGroups)
                        .FirstOrDefaultAsync(x => x.Id == userNotification.UserId);

                    if (user != null)
                    {
                        // A user with no permitted groups sees every device. Otherwise the
                        // device's group, or Guid.Empty for an ungrouped device, must be in the
                        // user's list. A user id with no matching user is not filtered.
                        var userPermittedGroups = user.PermittedGroups.Select(x => x.GroupId).ToList();
                        var any = userPermittedGroups.Any(x => x == (agentDevice.GroupId == null ? Guid.Empty : agentDevice.GroupId.Value));
                        if (!any && userPermittedGroups.Count() > 0)
                        {
                            continue;
                        }
                    }
                    // Existing notifications are looked up by user only, across all of that user's
                    // notification settings, not just this one.
                    var existUserNotifications = dbContext.Notifications.Include(x => x.UserNotification)
                                                .Where(x => x.UserNotification.UserId == userNotification.UserId).AsQueryable();

                    // When the user has no unread notification, a new one is created whose
                    // arguments hold a list with just this device's change record.
                    if (!existUserNotifications.Any() || existUserNotifications.All(x => x.IsRead))
                    {
                        var deviceMemories = new List<ValvarelDeviceMemory>();

                        deviceMemories.Add(deviceMemory);

                        dbContext.Notifications.AddRange(new Notification
                        {
                            IsRead = false,
                            CreationTime = DateTime.UtcNow,
                            CreatedByUserId = notificationSetting.CreatedByUserId,
                            UserNotificationId = userNotification.Id,
                            Arguments = JsonConvert.SerializeObject(
                                new ValvarelDevicesHardwareMemoryList
                                {
                                    Devices = deviceMemories
                                }
                            )
                        });
                    }
                    else if (existUserNotifications.Any(x => !x.IsRead))
                    {
                        // Otherwise the oldest unread one returned by the query is reused, so
                        // changes pile up in one unread notification until the user reads it.
                        var userNotificationNewly = existUserNotifications.FirstOrDefault(x => !x.IsRead);

                        // A notification without arguments is only timestamped; nothing is
                        // appended to it.
                        var oldMemories = userNotificationNewly.Arguments != null ? JsonConvert.DeserializeObject<ValvarelDevicesHardwareMemoryList>(userNotificationNewly?.Arguments) : null;

                        if (oldMemories != null && oldMemories.Devices != null)
                        {
                            // A device already listed is not added again, so a second change to
                            // the same device while the notification is unread keeps the first
                            // record.
                            var deviceExist = oldMemories.Devices.Any(x => x.DeviceId == agentDevice.Id);

                            if (!deviceExist)
                            {
                                oldMemories.Devices.Add(deviceMemory);

                                userNotificationNewly.Arguments =
                                    JsonConvert.SerializeObject(
                                        new ValvarelDevicesHardwareMemoryList
                                        {
                                            Devices = oldMemories.Devices
                                        }
                                    );
                            }
                        }

                        userNotificationNewly.ModificationTime = DateTime.UtcNow;
                    }
                }

                // Email and syslog go out for each setting that reached this point, even when
                // every user was skipped by the group filter.
                SendEmailAndSyslog(dbContext, notificationSetting);
            }

            try
            {
                // All notifications staged for every setting are saved in one call. A failure is
                // passed to the exception handler and not rethrown, so callers see success either
                // way.
                await dbContext.SaveChangesAsync();
            }
            catch (Exception e)
            {
                weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(e);
            }
        }
        /// <summary>
        /// Builds a change record from the stored device and a new snapshot. It returns null when
        /// there is no snapshot data, or when the device has no Name.
        /// </summary>
        public static ValvarelDeviceMemory CreateDeviceMemory(ValvarelDevice agentDevice,  ValvarelDeviceSnapshot deviceSnapshot)
        {
            var version = 0;
            if (agentDevice.Agents.Select(x => x.AntivirusEngineVersion) != null)
            {
                version = DevicesModelHelper.GetAgentVersion(agentDevice.Agents.FirstOrDefault());
            }
            // Each section below creates the record only if an earlier one has not, so which lists
            // exist depends on which snapshot parts are present.
            ValvarelDeviceMemory deviceMemory = null!;
            if (deviceSnapshot?.Memory != null)
            {
                if (deviceMemory == null)
                {
                    // When the snapshot has memory data, the record is created even if nothing
                    // differs. That is why the caller must check the individual parts for changes.
                    deviceMemory = new ValvarelDeviceMemory();
                    deviceMemory.Memory = new();
                    deviceMemory.Storages = new();
                    deviceMemory.NetworkAdapters = new();
                }
                // Example: stored 8192, snapshot 16384 gives +8192 and Up. Stored 16384, snapshot
                // 8192 gives -8192, which is stored as 8192 with status Down.
                var amounfOfChange = (deviceSnapshot?.Memory.TotalPhysical - agentDevice.TotalPhysical);
                deviceMemory.Memory.OldData = agentDevice?.TotalPhysical;
                deviceMemory.Memory.NewData = deviceSnapshot?.Memory.TotalPhysical;
                deviceMemory.Memory.ChangeDate = DateTime.UtcNow;
                deviceMemory.Memory.AmountOfChange = amounfOfChange;

                if (amounfOfChange < 0)
                {
                    deviceMemory.Memory.AmountOfChange = amounfOfChange * -1;
                }

                deviceMemory.Memory.HardwareDataStatus = amounfOfChange > 0 ? HardwareDataStatus.Up : amounfOfChange == 0 ? HardwareDataStatus.Unchanged : HardwareDataStatus.Down;
                // Unchanged memory is removed, so a null Memory part means no RAM change.
                if (deviceMemory.Memory.AmountOfChange == 0)
                {
                    deviceMemory.Memory = null;
                }
            }

            if (deviceSnapshot?.NetworkAdapters != null)
            {
                if (deviceMemory == null)
                {
                    // A record created here has no Memory part, matching the caller's null check
                    // for unchanged memory.
                    deviceMemory = new ValvarelDeviceMemory();
                    deviceMemory.Storages = new();
                    deviceMemory.NetworkAdapters = new();
                }
                // Adapters are matched by MAC only. A snapshot MAC not stored on the device is
                // reported as added (Up); an IP or name change on a known MAC is not reported.
                foreach (var agentInfoAdapters in deviceSnapshot.NetworkAdapters)
                {
                    if (!agentDevice.NetworkAdapters.Any(x => x.Mac == agentInfoAdapters.Mac))
                    {
                        var networkAdapterData = new NetworkAdapterData();
                        networkAdapterData.IpAddress = agentInfoAdapters.IPv4Address;
                        networkAdapterData.Name = agentInfoAdapters.Name;
                        networkAdapterData.Mac = agentInfoAdapters.Mac;
                        networkAdapterData.HardwareDataStatus = HardwareDataStatus.Up;
                        networkAdapterData.ChangeDate = DateTime.UtcNow;
                        deviceMemory.NetworkAdapters.Add(networkAdapterData);
                    }
                }
                // Stored adapters whose MAC is missing from the snapshot are reported as removed
                // (Down), using their last stored IP and name.
                foreach (var adapters in agentDevice.NetworkAdapters)
                {
                    if (!deviceSnapshot.NetworkAdapters.Any(x => x.Mac == adapters.Mac))
                    {
                        var networkAdapterData = new NetworkAdapterData();
                        networkAdapterData.IpAddress = adapters.IPv4Address;
                        networkAdapterData.Name = adapters.Name;
                        networkAdapterData.Mac = adapters.Mac;
                        networkAdapterData.HardwareDataStatus = HardwareDataStatus.Down;
                        networkAdapterData.ChangeDate = DateTime.UtcNow;
                        deviceMemory.NetworkAdapters.Add(networkAdapterData);
                    }
                }
            }

            if (deviceSnapshot?.StorageDisks != null)
            {
                if (deviceMemory == null)
                {
                    // A record created here has only a Storages list, and its NetworkAdapters
                    // stays null.
                    deviceMemory = new ValvarelDeviceMemory();
                    deviceMemory.Storages = new();
                }
                // Only disks in the snapshot are walked, so a stored disk that is missing from the
                // snapshot is not reported.
                foreach (var storage in deviceSnapshot?.StorageDisks)
                {
                    var newData = new ValvarelMemoryData();
                    // Each snapshot disk is compared against the stored disk of the same name. With
                    // no such disk, the snapshot disk counts as added with its full size.
                    var agentDisk = agentDevice.StorageDisks.FirstOrDefault(x => x.Name == storage.Name);

                    if (agentDisk == null)
                    {
                        // Example: a new 500 disk gives OldData 0, NewData 500, AmountOfChange 500
                        // and Up.
                        newData.Name = storage.Name;
                        newData.OldData = 0;
                        newData.NewData = storage.TotalSize;
                        newData.ChangeDate = DateTime.UtcNow;
                        newData.AmountOfChange = storage.TotalSize;
                        newData.HardwareDataStatus = HardwareDataStatus.Up;
                        deviceMemory.Storages.Add(newData);
                        continue;
                    }
                    // Example: stored 256 and snapshot 512 gives an amount of 256 and Up. Equal
                    // sizes give 0, and that disk is left out.
                    var amounfOfChange = storage.TotalSize - agentDisk.TotalSize;
                    newData.OldData = agentDisk.TotalSize;
                    newData.NewData = storage.TotalSize;
                    newData.ChangeDate = DateTime.UtcNow;
                    newData.AmountOfChange = amounfOfChange;
                    newData.Name = storage.Name;

                    if (newData.AmountOfChange < 0)
                    {
                        newData.AmountOfChange = newData.AmountOfChange * -1;
                    }
                    newData.HardwareDataStatus = amounfOfChange > 0 ? HardwareDataStatus.Up : amounfOfChange == 0 ? HardwareDataStatus.Unchanged : HardwareDataStatus.Down;
                    if (newData.AmountOfChange != 0)
                    {
                        deviceMemory.Storages.Add(newData);
                    }
                }
            }

            // CPU comparison runs only for agent versions above 535, and only when a memory, disk
            // or adapter change made the record. A version of 0 means none was read.
            if (deviceMemory != null && version != 0 && version > 535)
            {
                // A CPU change is any difference in brand, vendor or processor count. Both the new
                // and old values are stored so the notification can show each side.
                deviceMemory.isCpuChange = !(agentDevice.CpuBrand == deviceSnapshot.CpuBrand &&
                                             agentDevice.CpuVendor == deviceSnapshot.CpuVendor &&
                                             agentDevice.ProcessorCount == deviceSnapshot.ProcessorCount);
                if (deviceMemory.isCpuChange)
                {
                    var newCpu = new DeviceCpu();
                    var newData = new CpuData();
                    newData.CpuBrand = deviceSnapshot.CpuBrand;
                    newData.CpuVendor = deviceSnapshot.CpuVendor;
                    newData.ProcessorCount = deviceSnapshot.ProcessorCount;
                    newData.ChangeDate = DateTime.UtcNow;

                    newCpu.NewData = newData;

                    newData = new CpuData();
                    newData.CpuBrand = agentDevice.CpuBrand;
                    newData.CpuVendor = agentDevice.CpuVendor;
                    newData.ProcessorCount = agentDevice.ProcessorCount;
                    newData.ChangeDate = DateTime.UtcNow;

                    newCpu.OldData = newData;
                    deviceMemory.DeviceCpu = newCpu;
                }
            }
           

            // A nameless device yields no record even when changes were found.
            if (deviceMemory is null || string.IsNullOrEmpty(agentDevice.Name)) { return null; }

            deviceMemory.DeviceId = agentDevice.Id;
            // The display name joins the name and nickname, for example "PC-01 | Reception", or is
            // just "PC-01" without a nickname.
            deviceMemory.DeviceName = string.IsNullOrEmpty(agentDevice.Nickname) ? agentDevice.Name : agentDevice.Name + " | " + agentDevice.Nickname;
            return deviceMemory;
        }
        /// <summary>
        /// Raises external-media notifications for every user linked to an active media setting.
        /// Unlike the hardware path, there is no device or group filter, so each linked user is
        /// handled.
        /// </summary>
        public static async Task CheckExternalMediaForNotifications(ValvarelDbContext dbContext)
        {
            // MediaPermissionWarning selects the active external-media notification settings. The
            // notifications created here carry no arguments.
            var notifications = await dbContext.NotificationSettings
                .Where(x => x.IsActive && x.Type == NotificationType.MediaPermissionWarning)
                .ToListAsync();

            if (notifications == null || !notifications.Any()) return;

            foreach (var notificationSetting in notifications)
            {
                var userNotifications = dbContext.UserNotifications
                    .Where(x => x.NotificationSettingId == notificationSetting.Id);

                foreach (var userNotification in userNotifications)
                {
                    var user = await dbContext.Users.Include(x => x.PermittedGroups)
                        .FirstOrDefaultAsync(x => x.Id == userNotification.UserId);

                    var existUserNotifications = dbContext.Notifications.Include(x => x.UserNotification)
                                                .Where(x => x.UserNotification.UserId == userNotification.UserId).AsQueryable();

                    // When the user has no unread notification, an empty unread one is added.
                    // Otherwise the oldest unread one returned by the query only has its
                    // ModificationTime refreshed.
                    if (!existUserNotifications.Any() || existUserNotifications.All(x => x.IsRead))
                    {
                        dbContext.Notifications.AddRange(new Notification
                        {
                            IsRead = false,
                            CreationTime = DateTime.UtcNow,
                            CreatedByUserId = notificationSetting.CreatedByUserId,
                            UserNotificationId = userNotification.Id
                        });
                    }
                    else if (existUserNotifications.Any(x => !x.IsRead))
                    {
                        var userNotificationNewly = existUserNotifications.FirstOrDefault(x => !x.IsRead);

                        userNotificationNewly.ModificationTime = DateTime.UtcNow;
                    }
                }

                // Email and syslog go out once for each active media setting, whether or not any
                // user is linked to it.
                SendEmailAndSyslog(dbContext, notificationSetting);
            }

            try
            {
                // One save covers all settings. Errors go to the exception handler and are not
                // rethrown.
                await dbContext.SaveChangesAsync();
            }
            catch (Exception e)
            {
                weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(e);
            }
        }

    }
}
