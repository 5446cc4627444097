/*
 * Deletes, user by user, the records each user created and then the user itself. It works in
 * stages and saves the database context after each one. Whitelist and IoC entries lose their
 * device and group links first. Certificate rows and their files are removed next, and a service
 * restart is scheduled if HTTPS is on. Each remaining packet filter rule above a removed one moves
 * down one place. Notification, excluded-extension and excluded-path cleanup each run in their own
 * try block, and a failed block has its pending tracked changes detached by DetachPendingChanges
 * so later saves do not retry them.
 */
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Common.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Workflow;
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Language = weltaRel.ExceptionHandler.Models.Language;

namespace Valvarel.RemoteAdministrator.Helpers
{
    /// <summary>
    /// User helper that contains useful methods about user.
    /// </summary>
    public static partial class UserHelper
    {
        #region Private Methods

        /// <summary>
        /// Deletes what they created with the user.
        /// </summary>
        /// <param name="dbContext">The database context.</param>
        /// <param name="users">Users</param>
        internal static void DeleteWhatTheyCreatedWithTheUser(ValvarelDbContext dbContext, IQueryable<User> users)
        {
            // A null or empty query ends the method without touching the context; Any runs a query
            // against the database.
            if (users == null || !users.Any())
            {
                return;
            }

            foreach (var user in users)
            {
                dbContext.ScheduledTasks.RemoveRange(dbContext.ScheduledTasks.Where(x => x.CreatedByUserId == user.Id));

                dbContext.Policies.RemoveRange(dbContext.Policies.Where(x => x.CreatedByUserId == user.Id));

                // The query is deferred, so the same filter is used both in the link-row
                // subqueries below and in the RemoveRange that follows the save.
                var fileWhitelist = dbContext.FileWhitelist.Where(x => x.CreatedByUserId == user.Id);
                dbContext.DeviceBlackAndWhitelist.RemoveRange(dbContext.DeviceBlackAndWhitelist.Where(x => fileWhitelist.Any(f => f.Id == x.FileWhitelistEntryId)));
                dbContext.GroupBlackAndWhitelist.RemoveRange(dbContext.GroupBlackAndWhitelist.Where(x => fileWhitelist.Any(f => f.Id == x.FileWhitelistEntryId)));
                // Saving here deletes the device and group link rows before the whitelist entries
                // they point to are marked for removal; those entries are saved together with the
                // packet filter changes further down.
                dbContext.SaveChanges();
                dbContext.FileWhitelist.RemoveRange(fileWhitelist);

                var iocList = dbContext.IoCList.Where(x => x.CreatedByUserId == user.Id);
                dbContext.DeviceBlackAndWhitelist.RemoveRange(dbContext.DeviceBlackAndWhitelist.Where(x => iocList.Any(u => u.Id == x.IoCListItemId)));
                dbContext.GroupBlackAndWhitelist.RemoveRange(dbContext.GroupBlackAndWhitelist.Where(x => iocList.Any(u => u.Id == x.IoCListItemId)));
                dbContext.SaveChanges();
                dbContext.IoCList.RemoveRange(iocList);

                var urlWhitelist = dbContext.UrlWhitelist.Where(x => x.CreatedByUserId == user.Id);
                dbContext.DeviceBlackAndWhitelist.RemoveRange(dbContext.DeviceBlackAndWhitelist.Where(x => urlWhitelist.Any(u => u.Id == x.UrlWhitelistEntryId)));
                dbContext.GroupBlackAndWhitelist.RemoveRange(dbContext.GroupBlackAndWhitelist.Where(x => urlWhitelist.Any(u => u.Id == x.UrlWhitelistEntryId)));
                dbContext.SaveChanges();
                dbContext.UrlWhitelist.RemoveRange(urlWhitelist);

                var certificates = dbContext.Certificates.Where(x => x.CreatedByUserId == user.Id);

                foreach (var certificate in certificates)
                {
                    // The HTTPS state is read again for each certificate, after any earlier
                    // certificate has already updated the app settings.
                    var isHttpsEnable = CertificatesHelper.IsHttpsEnable();

                    if (certificate.IsActive && isHttpsEnable)
                    {
                        // Only an active certificate in use while HTTPS is enabled causes the app
                        // settings to be rewritten, with false and the user's culture.
                        CertificatesHelper.UpdateAppSettings(dbContext, false, user?.Culture, null);
                    }

                    // The file on disk is named by the certificate Id inside the certificates
                    // folder.
                    var certificateFilePath = Path.Combine(ValvarelWebHost.GetCertificatesPath(), certificate.Id.ToString());

                    if (!string.IsNullOrEmpty(certificateFilePath))
                    {
                        File.Delete(certificateFilePath);
                    }

                    dbContext.Certificates.Remove(certificate);

                    if (isHttpsEnable)
                    {
                        // When HTTPS is enabled, each removed certificate schedules its own
                        // service restart to run three seconds later.
                        WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(3), () =>
                        {
                            ValvarelServiceHelper.RestartService();
                        }, true);
                    }
                }

                dbContext.CsnProperties.RemoveRange(dbContext.CsnProperties.Where(x => x.CreatedByUserId == user.Id));

                var pfRules = dbContext.PFRules.Where(x => x.CreatedByUserId == user.Id);

                foreach (var pfRule in pfRules)
                {
                    // Every rule with a higher ordinal moves down one place to close the gap. For
                    // example, with ordinals 1 to 5 and the user's rule at 2, rules 3, 4 and 5
                    // become 2, 3 and 4.
                    var tempPfRules = dbContext.PFRules.Where(x => x.Ordinal > pfRule.Ordinal);

                    foreach (var tempPfRule in tempPfRules)
                    {
                        tempPfRule.Ordinal--;
                    }
                }

                dbContext.PFRules.RemoveRange(pfRules);
                // This save commits the pending whitelist, IoC, URL, certificate, CSN property and
                // packet filter changes together.
                dbContext.SaveChanges();

                // Each cleanup try block below passes its exception to ExceptionHandler and does
                // not rethrow it. A failure in one section does not stop the later sections or the
                // user deletion. A failed user removal is rethrown.
                try
                {
                    var notificationSettings = dbContext.NotificationSettings.Where(x => x.CreatedByUserId == user.Id);
                    var userNotifications = dbContext.UserNotifications.Where(x => notificationSettings.Any(a => a.Id == x.NotificationSettingId));
                    // Only notifications addressed to the user being deleted are selected. They
                    // must also be linked through a user notification to one of that user's
                    // settings; Include loads that user notification link.
                    var notifications = dbContext.Notifications.Include(x => x.UserNotification).Where(x => notificationSettings.Any(a => a.Id == x.UserNotification.NotificationSettingId) && x.UserNotification.UserId == user.Id);
                    // Rows are removed from the dependent side up: notifications, then user
                    // notifications, then the settings, all in one save.
                    dbContext.Notifications.RemoveRange(notifications);
                    dbContext.UserNotifications.RemoveRange(userNotifications);
                    dbContext.NotificationSettings.RemoveRange(notificationSettings);
                    dbContext.SaveChanges();
                }
                catch (Exception ex)
                {
                    // The exception goes to ExceptionHandler, and the returned message is not
                    // used.
                    ExceptionHandler.GetExceptionMessage(ex, Language.English);
                    // Dropping the failed changes keeps the next SaveChanges from failing on the
                    // same entries.
                    DetachPendingChanges(dbContext);
                }

                try
                {
                    var extensionsFromDbContext = new List<string>();
                    var excludePathAndExtensions = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == user.Id && x.ExcludeType == "ExcludedExtensions");
                    // The names are read into the list now, before the rows are marked for
                    // removal, so they can still be stripped from the setting.
                    extensionsFromDbContext.AddRange(excludePathAndExtensions.Select(x => x.ExcludeName));

                    dbContext.DeviceExcludedItemList.RemoveRange(dbContext.DeviceExcludedItemList.Where(x => excludePathAndExtensions.Any(a => a.Id == x.ExcludePathAndExtensionId)));
                    dbContext.GroupExcludedItemList.RemoveRange(dbContext.GroupExcludedItemList.Where(x => excludePathAndExtensions.Any(a => a.Id == x.ExcludePathAndExtensionId)));
                    dbContext.ExcludePathAndExtensions.RemoveRange(excludePathAndExtensions);

                    var excludedExtensionsSetting = dbContext.Settings.FirstOrDefault(x => x.Key == "ExcludedExtensions");

                    if (!string.IsNullOrEmpty(excludedExtensionsSetting?.Value))
                    {
                        excludedExtensionsSetting.Value = RemoveExcludePathAndExtensionsFromSettings(excludedExtensionsSetting.Value, extensionsFromDbContext);
                        // The save only happens when the setting has a value; otherwise the
                        // removals stay pending until the excluded-paths block saves.
                        dbContext.SaveChanges();
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHandler.GetExceptionMessage(ex, Language.English);
                    // Detaching here also drops the pending extension removals, so those rows stay
                    // in the database.
                    DetachPendingChanges(dbContext);
                }

                try
                {
                    var pathsFromDbContext = new List<string>();
                    var excludePathAndExtension = dbContext.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == user.Id && x.ExcludeType == "ExcludedPaths");
                    pathsFromDbContext.AddRange(excludePathAndExtension.Select(x => x.ExcludeName));
                    dbContext.DeviceExcludedItemList.RemoveRange(dbContext.DeviceExcludedItemList.Where(x => excludePathAndExtension.Any(a => a.Id == x.ExcludePathAndExtensionId)));
                    dbContext.GroupExcludedItemList.RemoveRange(dbContext.GroupExcludedItemList.Where(x => excludePathAndExtension.Any(a => a.Id == x.ExcludePathAndExtensionId)));
                    dbContext.ExcludePathAndExtensions.RemoveRange(excludePathAndExtension);
                    // Unlike the extension block, the path rows are saved before the setting is
                    // read, so the setting is only changed after the rows are gone.
                    dbContext.SaveChanges();
                    var excludedPathsSetting = dbContext.Settings.FirstOrDefault(x => x.Key == "ExcludedPaths");

                    if (!string.IsNullOrEmpty(excludedPathsSetting?.Value))
                    {
                        // The setting string is rebuilt without the path names collected above.
                        excludedPathsSetting.Value = RemoveExcludePathAndExtensionsFromSettings(excludedPathsSetting.Value, pathsFromDbContext);
                        dbContext.SaveChanges();
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHandler.GetExceptionMessage(ex, Language.English);
                    DetachPendingChanges(dbContext);
                }

                try
                {
                    // The user is removed last, after the rows it created and their links are
                    // gone.
                    dbContext.RemoveRange(new List<object> { user });
                    dbContext.SaveChanges();
                }
                catch (Exception ex)
                {
                    ExceptionHandler.GetExceptionMessage(ex, Language.English);
                    // Unlike the cleanup blocks, a failed user removal is rethrown, so the caller
                    // sees it; any later users in the query are not processed.
                    throw;
                }
            }
        }

        /// <summary>
        /// Detaches the pending changes left by a failed save.
        /// </summary>
        /// <param name="dbContext">The database context.</param>
        private static void DetachPendingChanges(ValvarelDbContext dbContext)
        {
            // ToList takes a snapshot first, because changing an entry's state while enumerating
            // the change tracker would alter the sequence.
            foreach (var entry in dbContext.ChangeTracker.Entries().Where(x => x.State != EntityState.Unchanged).ToList())
            {
                // Every Added, Modified or Deleted entry is detached, including changes made
                // before the failing block that have not yet been saved.
                entry.State = EntityState.Detached;
            }
        }

        #endregion Private Methods
    }
}
