/*
 * Raises notifications for users and sends them out by email and syslog, and separately compares a
 * stored device with a fresh snapshot to report hardware changes. Init must run first:
 * CheckLicenseNotification reads the static connection string and opens its own context for each
 * pass. That pass walks active licence settings and their user subscriptions and picks licence
 * keys for each subscriber. It hands each hit to SendNotificationAsync, which stages a new or
 * updated Notification in the caller's context, and then calls SendEmailAndSyslog once per
 * setting. CreateDeviceMemory touches no database and builds a DeviceMemory diff or returns null.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Models.Extensions;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public partial class NotificationHelper
    {
        /// <summary>
        /// Shared by every call. Init sets it, and CheckLicenseNotification skips its whole pass
        /// while it is null or empty.
        /// </summary>
        private static string _connectionString;
        private static IMapper _mapper;
        /// <summary>
        /// Must run before the first pass. It only overwrites the two static fields, so a later
        /// call replaces them for every caller.
        /// </summary>
        public static void Init(string connectionString, IMapper mapper)
        {
            _connectionString = connectionString;
            _mapper = mapper;
        }
        /// <summary>
        /// The hourly pass awaits it to its end; the license check catches and logs its own errors.
        /// </summary>
        public async static Task CheckNotification()
        {
            await CheckLicenseNotification();
        }


        /// <summary>
        /// Runs one licence pass. Failed saves are caught per subscriber so the loop goes on; any
        /// other exception ends the rest of the pass and is logged by the outer catch.
        /// </summary>
        public async static Task CheckLicenseNotification()
        {
            // Covers Init not having run, or having run with an empty value; the pass then does
            // nothing instead of failing.
            if (string.IsNullOrEmpty(_connectionString))
            {
                return;
            }
            try
            {
                var optionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
                optionsBuilder.UseCustomContextOptionBuilder(_connectionString);

                // The context lives only for this pass. SendNotificationAsync stages its changes
                // in this same instance, and the save below writes them.
                using (var dbContext = new ValvarelDbContext(optionsBuilder.Options))
                {
                    // Only active settings of the two licence types are handled here; other
                    // notification types are raised elsewhere through SendNotificationAsync. The
                    // settings and their user notifications are read whole before their loops,
                    // which query and save on the same connection (PostgreSQL runs one command at
                    // a time on it).
                    var notificationSettings = dbContext.NotificationSettings
                        .AsNoTracking()
                        .Where(x => x.IsActive && (x.Type == NotificationType.LicenseKeyExpiredWarning || x.Type == NotificationType.LicenseKeyUserLimitWarning)).ToList();
                    if (!notificationSettings.Any())
                    {
                        return;
                    }

                    // Shared across all settings and subscribers of the pass; each licence check
                    // overwrites it rather than adding to it.
                    List<string> licenseKeyList = new List<string>();
                    // Created once per pass and reused for every remote-licence lookup below.
                    SettingsHelper settingsHelper = new SettingsHelper();
                    foreach (var notificationSetting in notificationSettings)
                    {
                        bool isSentNotification = false;
                        var userNotifications = dbContext.UserNotifications.AsNoTracking().Where(x => x.NotificationSettingId == notificationSetting.Id).ToList();
                        foreach (var userNotification in userNotifications)
                        {
                            bool isFoundNotification = false;

                            User user = await dbContext.Users
                                    .Include(x => x.PermittedGroups)
                                    .FirstOrDefaultAsync(x => x.Id == userNotification.UserId);

                            // Subscribers with Role User are checked against licences created by
                            // the users listed for them in PermittedUsers. Every other role is
                            // checked against the licence returned by ManageRemoteLicense.
                            if (user.Role == UserRole.User)
                            {
                                var permittedUserIds = dbContext.PermittedUsers.Where(x => x.UserId == user.Id).Select(x => x.PermittedUserId).ToList();
                                // EF turns Contains on the in-memory id list into an IN filter. An
                                // empty permitted list gives an empty licence list, not null.
                                var usersLicenses = dbContext.Licenses.Where(x => permittedUserIds.Contains(x.CreatedByUserId)).ToList();
                                if (notificationSetting.Type == NotificationType.LicenseKeyUserLimitWarning)
                                {
                                    if (usersLicenses == null)
                                    {
                                        continue;
                                    }

                                    // Any non-null result counts as a hit, even an empty list; the
                                    // extension decides which keys qualify.
                                    licenseKeyList = usersLicenses.IsUserLimitNotified();
                                    if (licenseKeyList != null)
                                    {
                                        isFoundNotification = true;
                                    }
                                }
                                else if (notificationSetting.Type == NotificationType.LicenseKeyExpiredWarning)
                                {
                                    if (usersLicenses == null)
                                    {
                                        continue;
                                    }
                                    licenseKeyList = usersLicenses.IsLicenseExpireNotified();
                                    if (licenseKeyList != null)
                                    {
                                        isFoundNotification = true;
                                    }
                                }
                            }

                            else
                            {
                                // Fetched again for each non-User subscriber inside the loop. A
                                // null result skips that subscriber with nothing staged.
                                var remoteLicense = await settingsHelper.ManageRemoteLicense(dbContext);
                                if (notificationSetting.Type == NotificationType.LicenseKeyUserLimitWarning)
                                {
                                    if (remoteLicense == null)
                                    {
                                        continue;
                                    }

                                    licenseKeyList = remoteLicense.IsUserLimitNotified();
                                    if (licenseKeyList != null)
                                    {
                                        isFoundNotification = true;
                                    }
                                }
                                else if (notificationSetting.Type == NotificationType.LicenseKeyExpiredWarning)
                                {
                                    if (remoteLicense == null)
                                    {
                                        continue;
                                    }
                                    licenseKeyList = remoteLicense.IsLicenseExpireNotified();
                                    if (licenseKeyList != null)
                                    {
                                        isFoundNotification = true;
                                    }
                                }
                            }



                            // SendNotificationAsync only stages changes, and this save writes them
                            // one subscriber at a time. A failed save is logged and the remaining
                            // subscribers still run. EF keeps the unsaved entries in the context,
                            // so the next save attempts them again.
                            if (isFoundNotification)
                            {
                                isSentNotification = await SendNotificationAsync(dbContext, notificationSetting, userNotification, null, licenseKeyList);
                                if (isSentNotification)
                                {
                                    try
                                    {
                                        await dbContext.SaveChangesAsync();
                                    }
                                    catch (Exception ex)
                                    {
                                        weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(ex);
                                    }
                                }
                            }
                        }


                        // Runs once per setting after all its subscribers, whether or not any
                        // notification was staged. So every active licence setting reaching this
                        // line goes out by email and syslog on each pass.
                        await SendEmailAndSyslog(dbContext, notificationSetting, string.Join(", ", licenseKeyList.ToArray()));
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches everything from building the context to the last email, so a failing
                // pass does not throw into CheckNotification's caller.
                weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(ex);
            }
        }

        /// <summary>
        /// Collapses repeated events for one subscription into a single unread Notification. A new
        /// one is added only when the subscription has none, or when all of them are read;
        /// otherwise the existing unread one is reused and, for group changes, extended. Nothing is
        /// saved here; a true result tells the caller to save.
        /// </summary>
        public static async Task<bool> SendNotificationAsync(ValvarelDbContext? dbContext, NotificationSetting? notificationSetting,
                                                       UserNotification? userNotification, List<DevicesInfo>? devicesInfo, List<string>? licenseKeyList = null,
                                                       string? totalCpu = null, string? totalMemory = null)
        {
            bool saveDatabase = false;
            // Deferred query: the Any, All and second Any below each run it against the database
            // again instead of reading a loaded list.
            var notifications = dbContext.Notifications.AsNoTracking().Where(x => x.UserNotificationId == userNotification.Id);
            var licenseKeys = licenseKeyList != null ? string.Join(", ", licenseKeyList.ToArray()) : null;


            // Example: two earlier notifications, both read, make All true and add a new unread
            // one. One read and one unread go to the else branch.
            if (!notifications.Any() || notifications.All(x => x.IsRead))
            {
                // CreatedByUserId comes from the setting, not the recipient; the recipient is
                // reached through UserNotificationId.
                var notification = new Notification
                {
                    IsRead = false,
                    CreationTime = DateTime.UtcNow,
                    CreatedByUserId = notificationSetting.CreatedByUserId,
                    UserNotificationId = userNotification.Id,
                    LicenseKey = licenseKeyList != null ? licenseKeys : null
                };
                // Device lists are stored as JSON only for group-change settings; for other types
                // devicesInfo is ignored here.
                if (devicesInfo != null && notificationSetting.Type == NotificationType.GroupChangeWarning)
                {
                    notification.Arguments = JsonConvert.SerializeObject(new MoveDeviceToGroupDto { DevicesInfo = devicesInfo });
                }
                // Source-limit notifications always get Cpu and Memory keys, holding empty strings
                // when the totals were not passed.
                if (notificationSetting.Type == NotificationType.SourceLimitWarning)
                {
                    notification.Arguments = JsonConvert.SerializeObject(new { Cpu = totalCpu ?? "", Memory = totalMemory ?? "" });
                }
                // Only added to the change tracker; the caller's SaveChangesAsync inserts it.
                dbContext.Notifications.AddRange(notification);
                saveDatabase = true;
            }
            else
            {
                // Reached only when at least one notification exists and not all are read, so this
                // normally holds. It is still checked with another query.
                if (notifications.Any(x => x.IsRead == false))
                {
                    // Loaded with tracking, so edits to Arguments are written by the caller's
                    // save. If several are unread, the first row the database returns is used.
                    Notification? notificationExist = await dbContext.Notifications.FirstOrDefaultAsync(x => x.UserNotificationId == userNotification.Id && !x.IsRead);
                    if (notificationExist != null)
                    {
                        if (notificationExist?.Arguments != null && notificationSetting.Type == NotificationType.GroupChangeWarning)
                        {
                            // Appends the new devices to the stored list. Example: two stored
                            // devices plus three passed in give five in Arguments after
                            // reserialising.
                            var moveDeviceToGroupDtos = JsonConvert.DeserializeObject<MoveDeviceToGroupDto>(notificationExist?.Arguments);
                            if (moveDeviceToGroupDtos != null && devicesInfo.Any())
                            {
                                moveDeviceToGroupDtos.DevicesInfo.AddRange(devicesInfo);
                            }
                            notificationExist.Arguments = JsonConvert.SerializeObject(moveDeviceToGroupDtos);
                        }
                        // True for any existing unread notification even when nothing was edited,
                        // such as for non-group types. The caller's save then has nothing from
                        // this call to write.
                        saveDatabase = true;
                    }

                }
            }
            return saveDatabase;
        }


        /// <summary>
        /// Sends the setting's message outward by syslog and by email, each switched on by its own
        /// flag in NotificationSettingsFlag. No Notification rows are written here.
        /// </summary>
        public static async Task SendEmailAndSyslog(ValvarelDbContext? dbContext, NotificationSetting? notificationSetting, string? licenseKeys = null)
        {
            if (notificationSetting.NotificationSettingsFlag.HasFlag(NotificationSettingsFlag.IsSyslog))
            {
                var logServer = await dbContext.ValvarelServers.FirstOrDefaultAsync(x => x.Type == ValvarelServerType.LogServer);
                var syslogSourceIdentifier = dbContext.Settings.FirstOrDefault(x => x.Key == "SyslogLogSourceIdentifler")?.Value;
                // Syslog forwarding also needs the server row of type LogServer (the syslog server
                // that ValvarelServersController stores) with ExportLogsToSyslog enabled; the flag
                // on the setting alone is not enough.
                if (logServer != null && logServer.ExportLogsToSyslog)
                {
                    SyslogHelper.sendNotification(notificationSetting, logServer, syslogSourceIdentifier);
                }
            }


            if (!notificationSetting.NotificationSettingsFlag.HasFlag(NotificationSettingsFlag.IsEmail))
            {
                return;
            }

            // Addresses are split on commas without trimming, so "a@x, b@x" keeps a leading space
            // on the second entry.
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
            // Defaults are written into the passed setting object itself. In the licence pass that
            // object was loaded with AsNoTracking, so a later save does not persist them.
            if (string.IsNullOrEmpty(notificationSetting.MailSubject))
            {
                notificationSetting.MailSubject = "LansaRa Security Center";
            }
            if (string.IsNullOrEmpty(notificationSetting.MailContent))
            {
                notificationSetting.MailContent = notificationSetting.Message;
            }
            // Keys are appended only for the two licence types and only when a string was passed.
            // An empty string still appends the label with nothing after it.
            if (notificationSetting.Type == NotificationType.LicenseKeyExpiredWarning || notificationSetting.Type == NotificationType.LicenseKeyUserLimitWarning)
            {
                if (licenseKeys != null)
                {
                    notificationSetting.MailContent = notificationSetting.MailContent + Environment.NewLine + " Lisans Anahtarı: " + licenseKeys;
                }
            }

            // Mail goes out only when a MailInformation settings row exists and MailTo is set.
            var mailSetting = dbContext.Settings.FirstOrDefault(x => x.Key == "MailInformation");
            if (mailSetting != null && !string.IsNullOrEmpty(notificationSetting.MailTo))
            {
                var isSend = await MailSender.SendAsync(notificationSetting.MailTo, notificationSetting.MailSubject, notificationSetting.MailContent, null, ccList, bccList);
            }

        }

        /// <summary>
        /// Compares the stored device with a fresh snapshot and returns the differences in memory,
        /// adapters, disks and CPU. It returns null when the snapshot gave no memory, adapter or
        /// disk data, or when the device has no Name. Each block creates the result on first need
        /// and fills in only the collections it or later blocks use. So Memory, and NetworkAdapters
        /// too, can be null when only a later block ran. A non-null result can still hold no
        /// change, so callers check its parts.
        /// </summary>
        public static DeviceMemory? CreateDeviceMemory(Device agentDevice, DeviceSnapshot? deviceSnapshot)
        {

            DeviceMemory? deviceMemory = null;
            if (deviceSnapshot?.Memory != null)
            {
                if (deviceMemory == null)
                {
                    deviceMemory = new DeviceMemory();
                    deviceMemory.Memory = new MemoryData();
                    deviceMemory.Storages = new List<MemoryData>();
                    deviceMemory.NetworkAdapters = new List<NetworkAdapterData>();
                }
                // Lifted arithmetic: if either TotalPhysical value is null, memoryValue is null.
                // Then neither > 0 nor == 0 holds, so the status is Down and the null
                // AmountOfChange keeps Memory.
                long? memoryValue = (deviceSnapshot?.Memory?.TotalPhysical - agentDevice.TotalPhysical);
                deviceMemory.Memory.OldData = agentDevice?.TotalPhysical;
                deviceMemory.Memory.NewData = deviceSnapshot?.Memory.TotalPhysical;
                deviceMemory.Memory.ChangeDate = DateTime.UtcNow;
                deviceMemory.Memory.AmountOfChange = memoryValue;
                // Stores the size of the change. Example: stored 16 GB and snapshot 8 GB give -8
                // GB, stored as 8 GB with status Down; 8 GB to 16 GB gives 8 GB Up.
                if (memoryValue < 0)
                {
                    deviceMemory.Memory.AmountOfChange = memoryValue * -1;
                }
                deviceMemory.Memory.HardwareDataStatus = memoryValue > 0 ? HardwareDataStatus.Up : (memoryValue == 0 ? HardwareDataStatus.Unchanged : HardwareDataStatus.Down);
                // An unchanged total removes the memory entry instead of reporting Unchanged.
                if (deviceMemory.Memory.AmountOfChange == 0)
                {
                    deviceMemory.Memory = null;
                }
            }

            if (deviceSnapshot?.NetworkAdapters != null)
            {
                if (deviceMemory == null)
                {
                    deviceMemory = new DeviceMemory();
                    deviceMemory.Storages = new List<MemoryData>();
                    deviceMemory.NetworkAdapters = new List<NetworkAdapterData>();
                }
                // Adapters are matched only by Mac, so a changed IP or name under the same Mac is
                // not reported. A Mac new to the snapshot shows as Up.
                foreach (var adapters in deviceSnapshot.NetworkAdapters)
                {
                    if (!agentDevice.NetworkAdapters.Any(x => x.Mac == adapters.Mac))
                    {
                        deviceMemory.NetworkAdapters.Add(new NetworkAdapterData
                        {
                            IpAddress = adapters.IPv4Address,
                            Name = adapters.Name,
                            Mac = adapters.Mac,
                            HardwareDataStatus = HardwareDataStatus.Up,
                            ChangeDate = DateTime.UtcNow

                        });
                    }
                }

                // Reverse pass: stored adapters whose Mac is absent from the snapshot are reported
                // Down, with the stored IP and name.
                foreach (var adapters in agentDevice.NetworkAdapters)
                {
                    if (!deviceSnapshot.NetworkAdapters.Any(x => x.Mac == adapters.Mac))
                    {
                        deviceMemory.NetworkAdapters.Add(new NetworkAdapterData
                        {
                            IpAddress = adapters.IPv4Address,
                            Name = adapters.Name,
                            Mac = adapters.Mac,
                            HardwareDataStatus = HardwareDataStatus.Down,
                            ChangeDate = DateTime.UtcNow
                        });
                    }
                }
            }

            // Only snapshot disks are walked, so a disk that is missing from the snapshot is not
            // reported.
            if (deviceSnapshot?.StorageDisks != null)
            {
                if (deviceMemory == null)
                {
                    deviceMemory = new DeviceMemory();
                    deviceMemory.Storages = new List<MemoryData>();
                }
                foreach (var disk in deviceSnapshot?.StorageDisks)
                {
                    MemoryData? data = new();
                    // Disks are matched by equal TotalSize, not by name, so a disk whose size
                    // changed finds no match and is reported as new. Example: stored 500 and 1000,
                    // snapshot 500 and 2000 give one Up entry of 2000 with OldData 0, and the 1000
                    // disk is not listed.
                    var oldContainer = agentDevice.StorageDisks.FirstOrDefault(x => x.TotalSize == disk.TotalSize);
                    if (oldContainer == null)
                    {
                        data.Name = disk.Name;
                        data.OldData = 0;
                        data.NewData = disk.TotalSize;
                        data.ChangeDate = DateTime.UtcNow;
                        data.AmountOfChange = disk.TotalSize;
                        data.HardwareDataStatus = HardwareDataStatus.Up;
                        deviceMemory.Storages.Add(data);
                    }
                    else
                    {
                        var difference = disk.TotalSize - oldContainer.TotalSize;
                        data.OldData = oldContainer.TotalSize;
                        data.NewData = disk.TotalSize;
                        data.ChangeDate = DateTime.UtcNow;
                        data.AmountOfChange = difference;
                        data.Name = disk.Name;
                        if (data.AmountOfChange < 0)
                        {
                            data.AmountOfChange = data.AmountOfChange * -1;
                        }
                        data.HardwareDataStatus = difference > 0 ? HardwareDataStatus.Up : (difference == 0 ? HardwareDataStatus.Unchanged : HardwareDataStatus.Down);
                        if (data.AmountOfChange != 0)
                        {
                            deviceMemory.Storages.Add(data);
                        }
                    }
                }
            }


            // CPU is compared only when one of the blocks above created the result, which also
            // means the snapshot is non-null here. A snapshot with no memory, adapter or disk data
            // gets no CPU check.
            if (deviceMemory != null)
            {
                deviceMemory.isCpuChange = agentDevice.CpuBrand != deviceSnapshot.CpuBrand || agentDevice.CpuVendor != deviceSnapshot.CpuVendor || agentDevice.ProcessorCount != deviceSnapshot.ProcessorCount;
            }
            // Old and new CPU values are kept side by side, both stamped with the current time.
            if (deviceMemory?.isCpuChange == true)
            {
                DeviceCpu deviceCpu = new DeviceCpu();
                deviceCpu.NewData = new CpuData
                {
                    CpuBrand = deviceSnapshot.CpuBrand,
                    CpuVendor = deviceSnapshot.CpuVendor,
                    ProcessorCount = deviceSnapshot.ProcessorCount,
                    ChangeDate = DateTime.UtcNow
                };

                deviceCpu.OldData = new CpuData
                {
                    CpuBrand = agentDevice.CpuBrand,
                    CpuVendor = agentDevice.CpuVendor,
                    ProcessorCount = agentDevice.ProcessorCount,
                    ChangeDate = DateTime.UtcNow
                };
                deviceMemory.DeviceCpu = deviceCpu;
            }

            // A device without a Name yields null even when changes were found.
            if (deviceMemory == null || string.IsNullOrEmpty(agentDevice.Name))
            {
                return null;
            }

            deviceMemory.DeviceId = agentDevice.Id;
            // Example: Name "PC01" and Nickname "Reception" give "PC01 | Reception"; with no
            // Nickname the result is just "PC01".
            deviceMemory.DeviceName = string.IsNullOrEmpty(agentDevice.Nickname) ? agentDevice.Name : agentDevice.Name + " | " + agentDevice.Nickname;

            return deviceMemory;
        }




    }
}
