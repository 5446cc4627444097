/*
 * Removes the records a user created on specific pages, turns a combined PageId value into display
 * labels, and checks permissions for server tasks, ownership and partner scope. The methods check
 * membership in a combined PageId value with HasAny, one branch per page, so the delete and label
 * methods both follow the same page order. Exclude-list rows are deleted through
 * RemoveExcludePathAndExtensions, which also clears the device and group links to each row and
 * saves at once. The partner lookups read a globalPartnerId query value and go from partner group
 * to its owning user to that user's permission rows.
 */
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
using Lang = weltaRel.ExceptionHandler.Models.Language;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public static partial class UserHelper
    {
        /// <summary>
        /// Deletes, for each page that HasAny finds in sumOfPageId, the rows whose CreatedByUserId
        /// equals id. Plain entity sets are only marked for removal and are committed by the single
        /// SaveChangesAsync at the end. Exclude-list rows go through
        /// RemoveExcludePathAndExtensions, which saves on its own. For example, Tasks combined with
        /// Policies removes that creator's AgentTasks and Policies rows and leaves the rest alone.
        /// </summary>
        internal static async Task DeleteWhatTheyCreatedWithTheUserAndModifed(ValvarelDbContext dbContext, User user, Guid id, PageId sumOfPageId, Controller controller)
        {
            if ((sumOfPageId.HasAny(PageId.Tasks)))
            {
                // The query runs when the foreach enumerates it, and Remove only marks each
                // tracked entity as deleted until the save at the end of the method.
                var deviceTasks = dbContext.AgentTasks.Where(x => x.CreatedByUserId == id);
                foreach (var item in deviceTasks)
                {
                    dbContext.AgentTasks.Remove(item);
                }
            }
            if (sumOfPageId.HasAny(PageId.ServerTasks))
            {
                var serverTasks = dbContext.ServerTasks.Where(x => x.CreatedByUserId == id);
                foreach (var item in serverTasks)
                {
                    dbContext.ServerTasks.Remove(item);
                }
            }
            if (sumOfPageId.HasAny(PageId.LDAPServer))
            {
                // The LDAP, syslog and update server branches all use the ValvarelServers set and
                // differ only in the ValvarelServerType filter. Each page removes only servers of
                // its own type.
                var ldapServerTasks = dbContext.ValvarelServers.Where(x => x.Type == ValvarelServerType.LDAPServer && x.CreatedByUserId == id);
                foreach (var item in ldapServerTasks)
                {
                    dbContext.ValvarelServers.Remove(item);
                }
            }
            if (sumOfPageId.HasAny(PageId.SyslogServer))
            {
                var syslogServerTasks = dbContext.ValvarelServers.Where(x => x.Type == ValvarelServerType.LogServer && x.CreatedByUserId == id);
                foreach (var item in syslogServerTasks)
                {
                    dbContext.ValvarelServers.Remove(item);
                }
            }
            if (sumOfPageId.HasAny(PageId.UpdateServers))
            {
                var updateServerTasks = dbContext.ValvarelServers.Where(x => x.Type == ValvarelServerType.UpdateServer && x.CreatedByUserId == id);
                foreach (var item in updateServerTasks)
                {
                    dbContext.ValvarelServers.Remove(item);
                }
            }
            if (sumOfPageId.HasAny(PageId.ApiCredentials))
            {
                var apiCredentials = dbContext.ApiAccessTokens.Where(x => x.CreatedByUserId == id);
                foreach (var item in apiCredentials)
                {
                    dbContext.ApiAccessTokens.Remove(item);
                }
            }

            if (sumOfPageId.HasAny(PageId.Policies))
            {
                var policies = dbContext.Policies.Where(x => x.CreatedByUserId == id);
                foreach (var item in policies)
                {
                    dbContext.Policies.Remove(item);
                }
            }

            if (sumOfPageId.HasAny(PageId.Notifications))
            {
                var notifications = dbContext.Notifications.Where(x => x.CreatedByUserId == id);
                foreach (var item in notifications)
                {
                    dbContext.Notifications.Remove(item);
                }
            }

            if (sumOfPageId.HasAny(PageId.ScheduledTasks))
            {
                var scheduledTasks = dbContext.ScheduledTasks.Where(x => x.CreatedByUserId == id);
                foreach (var item in scheduledTasks)
                {
                    dbContext.ScheduledTasks.Remove(item);
                }
            }
            //Exclude Path Extension
            if (sumOfPageId.HasAny(PageId.FileWhitelist))
            {
                // Each list branch filters on both the creator and the ExcludeType string, then
                // passes only the type and ExcludeName to the helper. That helper looks the row up
                // again by those two values.
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ItemListType.FileWhitelist.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    // The ExcludeType column holds the enum name as text, so the type passed here
                    // must be the same ToString() value used in the filter above.
                    RemoveExcludePathAndExtensions(dbContext, ItemListType.FileWhitelist.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.FileBlacklist))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ItemListType.FileBlacklist.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ItemListType.FileBlacklist.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.ExternalMediaWhiteList))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ItemListType.ExternalMediaWhitelist.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ItemListType.ExternalMediaWhitelist.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.ExternalMediaBlackList))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ItemListType.ExternalMediaBlacklist.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ItemListType.ExternalMediaBlacklist.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.MediaTypes))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ItemListType.MediaTypes.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ItemListType.MediaTypes.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.MimeTypes))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ItemListType.MimeTypes.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ItemListType.MimeTypes.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.Certificates))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ItemListType.CertificateWhitelist.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ItemListType.CertificateWhitelist.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.UrlWhitelist))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ItemListType.UrlWhitelist.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ItemListType.UrlWhitelist.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.UrlBlacklist))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ItemListType.UrlBlacklist.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ItemListType.UrlBlacklist.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.WindowsProcessBlacklist))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ItemListType.WindowsProcessBlacklist.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ItemListType.WindowsProcessBlacklist.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.LinuxProcessBlacklist))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ItemListType.LinuxProcessBlacklist.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ItemListType.LinuxProcessBlacklist.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.Firewall))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ItemListType.Firewall.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ItemListType.Firewall.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.ExcludedExtensions))
            {
                // The last four branches match ExcludedItemType names instead of ItemListType
                // names. A row is found only if its ExcludeType was stored from the matching enum.
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ExcludedItemType.ExcludedExtensions.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ExcludedItemType.ExcludedExtensions.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.ExcludedPaths))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ExcludedItemType.ExcludedPaths.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ExcludedItemType.ExcludedPaths.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.ExcludedWindowsProcesses))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ExcludedItemType.ExcludedWindowsProcesses.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ExcludedItemType.ExcludedWindowsProcesses.ToString(), item.ExcludeName);
                }
            }
            if (sumOfPageId.HasAny(PageId.ExcludedLinuxProcesses))
            {
                var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == id && x.ExcludeType == ExcludedItemType.ExcludedLinuxProcesses.ToString());
                foreach (var item in excludePathAndExtensions)
                {
                    RemoveExcludePathAndExtensions(dbContext, ExcludedItemType.ExcludedLinuxProcesses.ToString(), item.ExcludeName);
                }
            }

            // This commits every removal queued by the non-list branches in one call. List
            // removals have already been committed one at a time inside
            // RemoveExcludePathAndExtensions.
            await dbContext.SaveChangesAsync();
        }

        /// <summary>
        /// Builds one label per page that HasAny finds in sumOfPageId, in the fixed order of the
        /// checks below. For example, Tasks combined with Policies for a user whose Culture is "en"
        /// yields ["Client Tasks", "Policies"]. With no matching page the result is an empty list,
        /// not null.
        /// </summary>
        public static List<string> CheckSumOfPageIdValues(User user, PageId sumOfPageId)
        {
            // The comparison is exact and case-sensitive, so a culture such as "en-US" or "EN"
            // gets the Turkish labels.
            var isEnUser = user.Culture == "en";
            var result = new List<string>();
            if (sumOfPageId.HasAny(PageId.Tasks))
            {
                result.Add(isEnUser == true ? "Client Tasks" : "İstemci Görevleri");
            }
            if (sumOfPageId.HasAny(PageId.ServerTasks))
            {
                result.Add(isEnUser == true ? "Server Tasks" : "Sunucu Görevleri");
            }
            if (sumOfPageId.HasAny(PageId.LDAPServer))
            {
                result.Add(isEnUser == true ? "LDAPServer" : "LDAP Sunucusu");
            }
            if (sumOfPageId.HasAny(PageId.SyslogServer))
            {
                result.Add(isEnUser == true ? "SyslogServer" : "Syslog Sunucusu");
            }
            if (sumOfPageId.HasAny(PageId.UpdateServers))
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
            if (sumOfPageId.HasAny(PageId.ScheduledTasks))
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
            if (sumOfPageId.HasAny(PageId.ExternalMediaWhiteList))
            {
                result.Add(isEnUser == true ? "External Media Whitelist" : "Harici Medya Beyaz Listesi");
            }
            if (sumOfPageId.HasAny(PageId.ExternalMediaBlackList))
            {
                result.Add(isEnUser == true ? "External Media Blacklist" : "Harici Medya Kara Listesi");
            }
            if (sumOfPageId.HasAny(PageId.MediaTypes))
            {
                result.Add(isEnUser == true ? "Media Types" : "Medya Tipleri");
            }
            if (sumOfPageId.HasAny(PageId.MimeTypes))
            {
                // This label is the same in both languages, so the culture is not checked here.
                result.Add("MIME Types");
            }
            // This page has a label here, but the delete method above has no branch for it.
            if (sumOfPageId.HasAny(PageId.ExternalMediaLog))
            {
                result.Add(isEnUser == true ? "External Media Event Log" : "Harici Medya Olay Günlüğü");
            }
            if (sumOfPageId.HasAny(PageId.Certificates))
            {
                result.Add(isEnUser == true ? "Certificates" : "Sertifikalar");
            }
            if (sumOfPageId.HasAny(PageId.UrlWhitelist))
            {
                result.Add(isEnUser == true ? "URL Whitelist" : "URL Beyaz Listesi");
            }
            if (sumOfPageId.HasAny(PageId.UrlBlacklist))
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
            if (sumOfPageId.HasAny(PageId.ExcludedExtensions))
            {
                result.Add(isEnUser == true ? "File Extensions" : "Dosya Uzantıları");
            }
            if (sumOfPageId.HasAny(PageId.ExcludedPaths))
            {
                result.Add(isEnUser == true ? "File Paths" : "Dosya Yolları");
            }
            if (sumOfPageId.HasAny(PageId.ExcludedWindowsProcesses))
            {
                result.Add(isEnUser == true ? "Windows Processes" : "Windows İşlemleri");
            }
            if (sumOfPageId.HasAny(PageId.ExcludedLinuxProcesses))
            {
                result.Add(isEnUser == true ? "Linux Processes" : "Linux İşlemleri");
            }

            return result;
        }

        /// <summary>
        /// Rebuilds a "|"-separated value without any segment that equals an entry of excludedItems
        /// exactly. For example, "a|b|c" with ["b"] gives "a|c". Removing every segment gives an
        /// empty string.
        /// </summary>
        private static string RemoveExcludePathAndExtensionsFromSettings(string value, List<string> excludedItems)
        {
            var settingsValues = value.Split("|");
            var newValue = "";
            foreach (var item in settingsValues)
            {
                if (!excludedItems.Any(x => x == item))
                {
                    // A segment is appended only after newValue is non-empty. Empty segments at
                    // the start are therefore dropped, so "|a" becomes "a", while "a||b" keeps its
                    // empty middle segment.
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

        /// <summary>
        /// Reads serverTaskType from the "properties" object inside values, then runs the page
        /// permission check that matches that task type. Task types not listed in the switch get no
        /// check here.
        /// </summary>
        internal static void CheckUserPermissionForScheduledTask(ValvarelDbContext dbContext, Dictionary<string, object> values, User user, AuditLog auditLog)
        {
            ServerTaskType taskType;
            try
            {
                // The cast needs the "properties" entry to be a JObject. A missing key gives a
                // null Value, and a null properties then fails on ToObject. Both failures fall
                // into the catch below.
                var properties = (JObject)(values.FirstOrDefault(x => x.Key == "properties").Value);
                var serverTaskType = properties.ToObject<Dictionary<string, object>>().FirstOrDefault(x => x.Key == "serverTaskType").Value;
                // Enum.ToObject accepts the integral value that Json.NET produces for a JSON
                // number. A string or null value throws and is handled by the catch.
                taskType = (ServerTaskType)Enum.ToObject(typeof(ServerTaskType), serverTaskType);
            }
            catch (Exception ex)
            {
                // On any read or conversion failure, a message is built in the user's language and
                // the method returns without calling CheckUserPermission.
                Lang currentLang = user.Culture.GetLanguageEnum();
                ExceptionHandler.GetExceptionMessage(ex, currentLang);
                return;
            }

            switch (taskType)
            {
                case ServerTaskType.CleanDeviceLogs:
                    // PageId.Undefined is passed as the second page, so only the first page
                    // decides the check.
                    CheckUserPermission(dbContext, user, PageId.Devices, PageId.Undefined, auditLog);
                    break;

                case ServerTaskType.CleanRemovableDiskEventLogs:
                    CheckUserPermission(dbContext, user, PageId.ExternalMediaLog, PageId.Undefined, auditLog);
                    break;

                case ServerTaskType.UpdateScanPaths:
                    CheckUserPermission(dbContext, user, PageId.ScanPaths, PageId.Undefined, auditLog);
                    break;

                case ServerTaskType.TransferResellerWindowsLogs:
                    CheckUserPermission(dbContext, user, PageId.Tasks, PageId.Undefined, auditLog);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Returns a copy of listedDeviceIds without each device whose group, looked up in
        /// context.Devices, matches the GroupId of any permitted group. The devices left are those
        /// not already covered by a group grant.
        /// </summary>
        private static ICollection<Guid> EditUserDevicePermissions(ValvarelDbContext context, List<Guid> listedDeviceIds,
                                                                                   List<PermittedGroup> permittedGroups)
        {
            // The loop walks the original list and removes from this copy, which avoids changing a
            // list while enumerating it. Duplicate ids are each removed, because Remove takes one
            // occurrence per pass.
            List<Guid> tempDeviceList = new(listedDeviceIds);

            foreach (var deviceId in listedDeviceIds)
            {
                // The device is queried again for every permitted group that Any tests. A device
                // id not found in the database yields a null GroupId from the null-conditional
                // access.
                if (permittedGroups.Any(p => context.Devices.FirstOrDefault(x => x.Id == deviceId)?.GroupId == p.GroupId))
                {
                    tempDeviceList.Remove(deviceId);
                }
            }

            return tempDeviceList;
        }

        /// <summary>
        /// Same pattern as the device version, but it compares group ids directly with no database
        /// lookup. For example, [g1, g2] with a permitted group g2 returns [g1].
        /// </summary>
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

        /// <summary>
        /// Deletes the first ExcludePathAndExtensions row that matches both name and type, together
        /// with its device and group link rows, and saves immediately. The match ignores who
        /// created the row. When nothing matches, it does nothing and does not save.
        /// </summary>
        private static void RemoveExcludePathAndExtensions(ValvarelDbContext dbContext, string key, string value)
        {
            var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.FirstOrDefault(x => x.ExcludeName == value && x.ExcludeType == key);
            if (excludePathAndExtensions is not null)
            {
                // Link rows that point at the item are removed in the same save as the item
                // itself, so no device or group entry is left pointing at a deleted row.
                dbContext.DeviceExcludedItemList.RemoveRange(dbContext.DeviceExcludedItemList.Where(x => x.ExcludePathAndExtensionId == excludePathAndExtensions.Id).ToList());
                dbContext.GroupExcludedItemList.RemoveRange(dbContext.GroupExcludedItemList.Where(x => x.ExcludePathAndExtensionId == excludePathAndExtensions.Id).ToList());
                dbContext.ExcludePathAndExtensions.RemoveRange(excludePathAndExtensions);
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Opens its own context from the configured connection string instead of taking one from
        /// the caller. It returns the reseller type of the first group owned by userId that has one
        /// set, or Undefined when there is no such group.
        /// </summary>
        public static ResellerType GetResellerType(Guid? userId)
        {
            DbContextOptionsBuilder<ValvarelDbContext> optBuilder = new();
            optBuilder.UseCustomContextOptionBuilder(ValvarelWebHost.ConnectionString());

            // The using declaration disposes this private context when the method returns.
            using var context = new ValvarelDbContext(optBuilder.Options);
            var group = context.Groups.FirstOrDefault(g => g.UserId == userId && g.ResellerType != ResellerType.Undefined);
            return group?.ResellerType ?? ResellerType.Undefined;
        }

        /// <summary>
        /// Resolves the partner from the globalPartnerId query value. It returns null when
        /// ParseGuid yields null, meaning no partner scope. It throws when the partner group or its
        /// owning user cannot be found. Otherwise it returns the group ids the partner user is
        /// permitted.
        /// </summary>
        public static async Task<ICollection<Guid>> GetPartnerPermittedGroupsIds(ValvarelDbContext context, HttpRequest request)
        {
            List<Guid> ids = new List<Guid>();
            var partnerId = request.Query["globalPartnerId"].ToString().ParseGuid();
            if (partnerId is null) return null;

            var partnerGroup = await context.Groups.FirstOrDefaultAsync(x => x.Id == partnerId);
            if (partnerGroup is null) throw new Exception("PartnerGroupNotFound");

            var partnerUser = await context.Users.FirstOrDefaultAsync(x => x.Id == partnerGroup.UserId);
            if (partnerUser is null) throw new Exception("PartnerUserNotFound");
            // GroupId is cast to Guid in the projection, so the returned list contains plain
            // Guids.
            ids = await context.PermittedGroups.Where(x => x.UserId == partnerUser.Id).Select(x => (Guid)x.GroupId).ToListAsync();
            return ids;
        }
        /// <summary>
        /// Follows the same partner lookup as the group version. This one also skips users marked
        /// IsDeleted, and it returns the PermittedUserId values, which may be null, granted to the
        /// partner user.
        /// </summary>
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
        /// <summary>
        /// Passes silently when the admin check returned no message and the user is an admin,
        /// permitted, or the creator of the item. Otherwise it writes any audit log with Error
        /// severity and throws. A non-empty Message gives 400, and a plain user editing someone
        /// else's item gives 403.
        /// </summary>
        internal static async Task IsTheUserChangingTheirOwnCreation(ValvarelDbContext _context, User user, Guid? createdByUserId, UserHelperResponse checkUserAdminResponse, AuditLog? auditLog = null)
        {
            // The message check comes first, so a failed admin lookup gives BadRequest even for an
            // admin or permitted user.
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                if (auditLog is not null)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLog, user);
                }
                // The audit entry is written before the throw, so the failed attempt is recorded
                // even though the request ends with an error.
                throw new HttpResponseException(HttpStatusCode.BadRequest);
            }
            if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
            {
                // A null createdByUserId never equals the user's id, so plain users are refused
                // for items that have no recorded creator.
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
