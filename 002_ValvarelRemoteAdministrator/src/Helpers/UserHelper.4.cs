using Valvarel.RemoteAdministrator.Extensions;
using System.Runtime.CompilerServices;
using System.Web.Http;
using System.Net;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Models;
using weltaRel.ExceptionHandler;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public static partial class UserHelper
    {
        internal static async Task DeleteWhatTheyCreatedWithTheUserAndModifed(ValvarelDbContext dbContext, User user, Guid id, PageId sumOfPageId, Controller controller)
        {
            if ((sumOfPageId.HasAny(PageId.DeviceTasks)))
            {
                var deviceTasks = dbContext.DeviceTask.Where(x => x.CreatedByUserId == id);
                foreach (var item in deviceTasks)
                {
                    dbContext.DeviceTask.Remove(item);
                }
            }
            if (sumOfPageId.HasAny(PageId.ServerTaskType))
            {
                var serverTasks = dbContext.ServerTask.Where(x => x.CreatedByUserId == id);
                foreach (var item in serverTasks)
                {
                    dbContext.ServerTask.Remove(item);
                }
            }
            if (sumOfPageId.HasAny(PageId.LDAPTask))
            {
                var ldapServerTasks = dbContext.LDAPServerTask.Where(x => x.CreatedByUserId == id);
                foreach (var item in ldapServerTasks)
                {
                    dbContext.LDAPServerTask.Remove(item);
                }
            }
            if (sumOfPageId.HasAny(PageId.SyslogTask))
            {
                var syslogServerTasks = dbContext.SyslogServerTask.Where(x => x.CreatedByUserId == id);
                foreach (var item in syslogServerTasks)
                {
                    dbContext.SyslogServerTask.Remove(item);
                }
            }
            if (sumOfPageId.HasAny(PageId.UpdateServerTask))
            {
                var updateServerTasks = dbContext.UpdateServerTask.Where(x => x.CreatedByUserId == id);
                foreach (var item in updateServerTasks)
                {
                    dbContext.UpdateServerTask.Remove(item);
                }
            }
            if (sumOfPageId.HasAny(PageId.ApiCredentials))
            {
                var apiCredentials = dbContext.ApiCredential.Where(x => x.CreatedByUserId == id);
                foreach (var item in apiCredentials)
                {
                    dbContext.ApiCredential.Remove(item);
                }
            }

            if (sumOfPageId.HasAny(PageId.Policies))
            {
                var policies = dbContext.Policy.Where(x => x.CreatedByUserId == id);
                foreach (var item in policies)
                {
                    dbContext.Policy.Remove(item);
                }
            }

            if (sumOfPageId.HasAny(PageId.Notifications))
            {
                var notifications = dbContext.Notification.Where(x => x.CreatedByUserId == id);
                foreach (var item in notifications)
                {
                    dbContext.Notification.Remove(item);
                }
            }

            if (sumOfPageId.HasAny(PageId.ScheduledTaskPage))
            {
                var scheduledTasks = dbContext.ScheduledTask.Where(x => x.CreatedByUserId == id);
                foreach (var item in scheduledTasks)
                {
                    dbContext.ScheduledTask.Remove(item);
                }
            }
            //Exclude Path Extension
            if (sumOfPageId.HasAny(PageId.FileWhitelist))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ExcludePathType.FileWhiteList.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ExcludePathType.FileWhiteList.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.FileBlacklist))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ExcludePathType.FileBlackList.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ExcludePathType.FileBlackList.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.ExternalMediaWhitelist))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ExcludePathType.ExternalMediaWhitelist.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ExcludePathType.ExternalMediaWhitelist.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.ExternalMediaWhitelist))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ExcludePathType.ExternalMediaBlacklist.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ExcludePathType.ExternalMediaBlacklist.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.ExternalMediaMediaTypes))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ExcludePathType.ExternalMediaMediaTypes.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ExcludePathType.ExternalMediaMediaTypes.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.ExternalMediaMimeTypes))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ExcludePathType.ExternalMediaMimeTypes.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ExcludePathType.ExternalMediaMimeTypes.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.CertificateWhitelist))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ExcludePathType.CertificateWhiteList.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ExcludePathType.CertificateWhiteList.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.URLWhitelist))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ExcludePathType.URLWhitelist.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ExcludePathType.URLWhitelist.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.URLBlacklist))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ExcludePathType.URLBlackList.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ExcludePathType.URLBlackList.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.WindowsProcessBlacklist))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ExcludePathType.WindowsProcessBlacklist.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ExcludePathType.WindowsProcessBlacklist.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.LinuxProcessBlacklist))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ExcludePathType.LinuxProcessBlacklist.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ExcludePathType.LinuxProcessBlacklist.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.Firewall))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ExcludePathType.Firewall.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ExcludePathType.Firewall.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.FileExtensions))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ExcludePathType.FileExtensions.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ExcludePathType.FileExtensions.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.FilePaths))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ExcludePathType.FilePaths.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ExcludePathType.FilePaths.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.WindowsProcesses))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ExcludePathType.WindowsProcesses.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ExcludePathType.WindowsProcesses.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.LinuxProcesses))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ExcludePathType.LinuxProcesses.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ExcludePathType.LinuxProcesses.ToString(), item.ExcludeName);
                }
            }

            await dbContext.SaveChangesAsync();
        }

        public static List<string> CheckSumOfPageIdValues(User user, PageId sumOfPageId)
        {
            var isEnUser = user.Culture == "en" ? true : false;
            var result = new List<string>();
            if (sumOfPageId.HasAny(PageId.DeviceTasks))
            {
                result.Add(isEnUser == true ? "Client Tasks" : "İstemci Görevleri");
            }
            if (sumOfPageId.HasAny(PageId.ServerTaskType))
            {
                result.Add(isEnUser == true ? "Server Tasks" : "Sunucu Görevleri");
            }
            if (sumOfPageId.HasAny(PageId.LDAPTask))
            {
                result.Add(isEnUser == true ? "LDAPServer" : "LDAP Sunucusu");
            }
            if (sumOfPageId.HasAny(PageId.SyslogTask))
            {
                result.Add(isEnUser == true ? "SyslogServer" : "Syslog Sunucusu");
            }
            if (sumOfPageId.HasAny(PageId.UpdateServerTask))
            {
                result.Add(isEnUser == true ? "Update Servers" : "Güncelleme Sunucusu");
            }
            //API CREDENTIALS
            if (sumOfPageId.HasAny(PageId.ApiCredentials))
            {
                result.Add(isEnUser == true ? "Api Credentials" : "API Bilgileri");
            }

            //Policy
            if (sumOfPageId.HasAny(PageId.Policies))
            {
                result.Add(isEnUser == true ? "Policies" : "İlkeler");
            }

            //Notification
            if (sumOfPageId.HasAny(PageId.Notifications))
            {
                result.Add(isEnUser == true ? "Notifications" : "Bildirim Ayarları");
            }

            //Scheduled Task
            if (sumOfPageId.HasAny(PageId.ScheduledTaskPage))
            {
                result.Add(isEnUser == true ? "ScheduledTasks" : "Zamanlanmış Görevler");
            }

            //Exclude Path Extension
            if (sumOfPageId.HasAny(PageId.FileWhitelist))
            {
                result.Add(isEnUser == true ? "File Whitelist" : "Dosya Beyaz Listesi");
            }
            if (sumOfPageId.HasAny(PageId.FileBlacklist))
            {
                result.Add(isEnUser == true ? "File Blacklist" : "Dosya Kara Listesi");
            }
            if (sumOfPageId.HasAny(PageId.ExternalMediaWhitelist))
            {
                result.Add(isEnUser == true ? "External Media Whitelist" : "Harici Medya Beyaz Listesi");
            }
            if (sumOfPageId.HasAny(PageId.ExternalMediaWhitelist))
            {
                result.Add(isEnUser == true ? "External Media Blacklist" : "Harici Medya Kara Listesi");
            }
            if (sumOfPageId.HasAny(PageId.ExternalMediaMediaTypes))
            {
                result.Add(isEnUser == true ? "Media Types" : "Medya Tipleri");
            }
            if (sumOfPageId.HasAny(PageId.ExternalMediaMimeTypes))
            {
                result.Add("MIME Types");
            }
            if (sumOfPageId.HasAny(PageId.ExternalMediaEventLog))
            {
                result.Add(isEnUser == true ? "External Media Event Log" : "Harici Medya Olay Günlüğü");
            }
            if (sumOfPageId.HasAny(PageId.CertificateWhitelist))
            {
                result.Add(isEnUser == true ? "Certificates" : "Sertifikalar");
            }
            if (sumOfPageId.HasAny(PageId.URLWhitelist))
            {
                result.Add(isEnUser == true ? "URL Whitelist" : "URL Beyaz Listesi");
            }
            if (sumOfPageId.HasAny(PageId.URLBlacklist))
            {
                result.Add(isEnUser == true ? "URL Blacklist" : "URL Kara Listesi");
            }
            if (sumOfPageId.HasAny(PageId.WindowsProcessBlacklist))
            {
                result.Add(isEnUser == true ? "Windows Process Blacklist" : "Windows İşlemleri Kara Listesi");
            }
            if (sumOfPageId.HasAny(PageId.LinuxProcessBlacklist))
            {
                result.Add(isEnUser == true ? "Linux Process Blacklist" : "Linux İşlemleri Kara Listesi");
            }
            if (sumOfPageId.HasAny(PageId.Firewall))
            {
                result.Add(isEnUser == true ? "Firewall" : "Güvenlik Duvarı");
            }
            if (sumOfPageId.HasAny(PageId.FileExtensions))
            {
                result.Add(isEnUser == true ? "File Extensions" : "Dosya Uzantıları");
            }
            if (sumOfPageId.HasAny(PageId.FilePaths))
            {
                result.Add(isEnUser == true ? "File Paths" : "Dosya Yolları");
            }
            if (sumOfPageId.HasAny(PageId.WindowsProcesses))
            {
                result.Add(isEnUser == true ? "Windows Processes" : "Windows İşlemleri");
            }
            if (sumOfPageId.HasAny(PageId.LinuxProcesses))
            {
                result.Add(isEnUser == true ? "Linux Processes" : "Linux İşlemleri");
            }

            return result;
        }

        private static string RemoveExcludePathAndExtensionsFromSettings(string value, List<string> excludedItems)
        {
            var settingsValues = value.Split("|");
            var newValue = "";
            foreach (var item in settingsValues)
            {
                if (!excludedItems.Any(x => x == item))
                {
                    if (string.IsNullOrEmpty(newValue))
                    {
                        newValue = item;
                    }
                    else
                    {
                        newValue = $"{newValue}|{item}";
                    }
                }
            }
            return newValue;
        }

        internal static void CheckUserPermissionForScheduledTask(ValvarelDbContext dbContext, Dictionary<string, object> values, User user, AuditLog auditLog)
        {
            ServerTaskType taskType;
            try
            {
                var properties = (JObject)(values.FirstOrDefault(x => x.Key == "properties").Value);
                var serverTaskType = properties.ToObject<Dictionary<string, object>>().FirstOrDefault(x => x.Key == "serverTaskType").Value;
                taskType = (ServerTaskType)Enum.ToObject(typeof(ServerTaskType), serverTaskType);
            }
            catch (Exception ex)
            {
                Lang currentLang = user.Culture.GetLanguageEnum();
                ExceptionHandler.GetExceptionMessage(ex, currentLang);
                return;
            }

            switch (taskType)
            {
                case ServerTaskType.CleanDeviceLogs:
                    CheckUserPermission(dbContext, user, PageId.DeviceLogs, 0, auditLog);
                    break;

                case ServerTaskType.CleanRemovableDiskEventLogs:
                    CheckUserPermission(dbContext, user, PageId.RemovableDiskEventLogs, 0, auditLog);
                    break;

                case ServerTaskType.UpdateScanPaths:
                    CheckUserPermission(dbContext, user, PageId.ScanPaths, 0, auditLog);
                    break;

                case ServerTaskType.TransferResellerWindowsLogs:
                    CheckUserPermission(dbContext, user, PageId.ClientTask, 0, auditLog);
                    break;

                default:
                    break;
            }
        }

        private static ICollection<Guid> EditUserDevicePermissions(ValvarelDbContext context, List<Guid> listedDeviceIds,
                                                                                   List<PermittedGroup> permittedGroups)
        {
            List<Guid> tempDeviceList = new(listedDeviceIds);

            foreach (var deviceId in listedDeviceIds)
            {
                if (permittedGroups.Any(p => context.Devices.FirstOrDefault(x => x.Id == deviceId)?.GroupId == p.GroupId))
                {
                    tempDeviceList.Remove(deviceId);
                }
            }

            return tempDeviceList;
        }

        private static ICollection<Guid> EditUserGroupPermissions(List<Guid> listedGroupIds, List<PermittedGroup> permittedGroups)
        {
            List<Guid> tempDeviceList = new(listedGroupIds);

            foreach (var groupId in listedGroupIds)
            {
                if (permittedGroups.Any(x => x.GroupId == groupId))
                {
                    tempDeviceList.Remove(groupId);
                }
            }

            return tempDeviceList;
        }

        private static void RemoveExcludePathAndExtensions(ValvarelDbContext dbContext, string key, string value)
        {
            var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.FirstOrDefault(x => x.ExcludeName == value && x.ExcludeType == key);
            if (excludePathAndExtensions is not null)
            {
                dbContext.DeviceExcludedItemList.RemoveRange(dbContext.DeviceExcludedItemList.Where(x => x.ExcludePathAndExtensionId == excludePathAndExtensions.Id).ToList());
                dbContext.GroupExcludedItemList.RemoveRange(dbContext.GroupExcludedItemList.Where(x => x.ExcludePathAndExtensionId == excludePathAndExtensions.Id).ToList());
                dbContext.ExcludePathAndExtensions.RemoveRange(excludePathAndExtensions);
                dbContext.SaveChanges();
            }
        }

        public static ResellerType GetResellerType(Guid? userId)
        {
            DbContextOptionsBuilder<ValvarelDbContext> optBuilder = new();
            optBuilder.UseCustomContextOptionBuilder(ValvarelWebHost.ConnectionString());

            using var context = new ValvarelDbContext(optBuilder.Options);
            var group = context.Groups.FirstOrDefault(g => g.UserId == userId && g.ResellerType != ResellerType.None);
            return group?.ResellerType ?? ResellerType.None;
        }

        public static async Task<ICollection<Guid>> GetPartnerPermittedGroupsIds(ValvarelDbContext context, HttpRequest request)
        {
            List<Guid> ids = new List<Guid>();
            var partnerId = request.Query["globalPartnerId"].ToString().ParseGuid();
            if (partnerId is null) return null;

            var partnerGroup = await context.Groups.FirstOrDefaultAsync(x => x.Id == partnerId);
            if (partnerGroup is null) throw new Exception("PartnerGroupNotFound");

            var partnerUser = await context.Users.FirstOrDefaultAsync(x => x.Id == partnerGroup.UserId);
            if (partnerUser is null) throw new Exception("PartnerUserNotFound");
            ids = await context.PermittedGroups.Where(x => x.UserId == partnerUser.Id).Select(x => (Guid)x.GroupId).ToListAsync();
            return ids;
        }
        public static async Task<ICollection<Guid?>> GetPartnerPermittedUserIds(ValvarelDbContext context, HttpRequest request)
        {
            List<Guid?> ids = new List<Guid?>();
            var partnerId = request.Query["globalPartnerId"].ToString().ParseGuid();
            if (partnerId is null) return null;

            var partnerGroup = await context.Groups.FirstOrDefaultAsync(x => x.Id == partnerId);
            if (partnerGroup is null) throw new Exception("PartnerGroupNotFound");

            var partnerUser = await context.Users.FirstOrDefaultAsync(x => x.Id == partnerGroup.UserId && !x.IsDeleted);
            if (partnerUser is null) throw new Exception("PartnerUserNotFound");
            ids = context.PermittedUsers.Where(x => x.UserId == (Guid)partnerUser.Id).Select(x => x.PermittedUserId).ToList();
            return ids;
        }
        internal static async Task IsTheUserChangingTheirOwnCreation(ValvarelDbContext _context, User user, Guid? createdByUserId, UserHelperResponse checkUserAdminResponse, AuditLog? auditLog = null)
        {
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                if (auditLog is not null)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLog, user);
                }
                throw new HttpResponseException(HttpStatusCode.BadRequest);
            }
            if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
            {
                if (user.Id != createdByUserId)
                {
                    if (auditLog is not null)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                        await _context.CreateAuditLogAsync(auditLog, user);
                    }
                    throw new HttpResponseException(HttpStatusCode.Forbidden);
                }
            }
        }
    }
}
