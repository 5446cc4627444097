/*
 * Trims what a user has created in the admin database down to the devices and groups the user may
 * still reach. EditUserPermissions loads the IoC lists, file and URL whitelists, scheduled tasks
 * and policies whose CreatedByUserId is the user, and gathers every device and group they target.
 * It passes these ids with permittedGroups to EditUserDevicePermissions and
 * EditUserGroupPermissions, then strips the ids those return from each item's link collections.
 * Whitelists and IoC lists left with no target are removed, the '|'-separated ExcludedExtensions
 * and ExcludedPaths settings are rebuilt per entry, and everything is written by one SaveChanges
 * at the end.
 */
using Valvarel.RemoteAdministrator.Models;
using weltaRel.ExceptionHandler.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Language = weltaRel.ExceptionHandler.Models.Language;
using System.Linq;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public static partial class UserHelper
    {
        /// <summary>
        /// Removes the defined items from permitted list, which has been removed from user's account on select groups or devices. 
        /// </summary>
        internal static void EditUserPermissions(ValvarelDbContext context, List<PermittedGroup> permittedGroups, User user)
        {
            // Device and group ids targeted by anything this user created; filled from all five
            // sets below and deduplicated before the permission checks.
            var isolatedGroups = new List<Guid>();
            var isolatedDevices = new List<Guid>();

            //Removes the groups, devices or exceptions from system, that are created by this user
            var deleteList = context.IoCList.Include(x => x.ListedDevices)
                                     .Include(x => x.ListedGroups)
                                     .Where(x => x.CreatedByUserId == user.Id);
            var deleteFileWhitelist = context.FileWhitelist.Include(x => x.ListedDevices)
                                                            .Include(x => x.ListedGroups)
                                                            .Where(x => x.CreatedByUserId == user.Id);
            var deleteURLWhitelist = context.UrlWhitelist.Include(x => x.ListedDevices)
                                                        .Include(x => x.ListedGroups)
                                                        .Where(x => x.CreatedByUserId == user.Id);
            var deleteScheduledTasks = context.ScheduledTasks.Include(x => x.ScheduledDevices)
                                                             .Include(x => x.ScheduledGroups)
                                                             .Where(x => x.CreatedByUserId == user.Id);
            var deletePolicyList = context.Policies.Include(x => x.DevicePolicies)
                                                    .Include(x => x.GroupPolicies)
                                                    .Where(x => x.CreatedByUserId == user.Id);
            // deleteList and the other queries have not run yet: each SelectMany line here sends
            // its own database query.
            isolatedDevices.AddRange(deleteList.SelectMany(x => x.ListedDevices).Select(x => x.DeviceId));
            isolatedGroups.AddRange(deleteList.SelectMany(x => x.ListedGroups).Select(x => x.GroupId));
            isolatedDevices.AddRange(deleteFileWhitelist.SelectMany(x => x.ListedDevices).Select(x => x.DeviceId));
            isolatedGroups.AddRange(deleteFileWhitelist.SelectMany(x => x.ListedGroups).Select(x => x.GroupId));
            isolatedDevices.AddRange(deleteURLWhitelist.SelectMany(x => x.ListedDevices).Select(x => x.DeviceId));
            isolatedGroups.AddRange(deleteURLWhitelist.SelectMany(x => x.ListedGroups).Select(x => x.GroupId));
            isolatedDevices.AddRange(deleteScheduledTasks.SelectMany(x => x.ScheduledDevices).Select(x => x.DeviceId));
            isolatedGroups.AddRange(deleteScheduledTasks.SelectMany(x => x.ScheduledGroups).Select(x => x.GroupId));
            isolatedDevices.AddRange(deletePolicyList.SelectMany(x => x.DevicePolicies).Select(x => x.DeviceId));
            isolatedGroups.AddRange(deletePolicyList.SelectMany(x => x.GroupPolicies).Select(x => x.GroupId));
            // Distinct keeps an id shared by several items from being checked twice; for example
            // devices [A, B, A] become [A, B].
            isolatedDevices = isolatedDevices.Distinct().ToList();
            isolatedGroups = isolatedGroups.Distinct().ToList();
            // The lists these helpers return are used below as the ids to strip from every link
            // collection. Only the device helper receives the context.
            var deviceIdsWithoutPermission = EditUserDevicePermissions(context, isolatedDevices, permittedGroups);
            var groupIdsWithoutPermission = EditUserGroupPermissions(isolatedGroups, permittedGroups);
            // ToList loads the whitelists with their links into memory, the lambda replaces each
            // link collection with the links not returned above, and AsQueryable wraps the trimmed
            // list. Reassigning the variable matters: the Where inside RemoveRange then tests the
            // trimmed in-memory collections instead of sending a fresh database query that would
            // still see the old links.
            deleteFileWhitelist = deleteFileWhitelist.ToList().Select(x =>
            {
                x.ListedDevices = x.ListedDevices.Where(a => !deviceIdsWithoutPermission.Any(z => z == a.DeviceId)).ToList();
                x.ListedGroups = x.ListedGroups.Where(a => !groupIdsWithoutPermission.Any(z => z == a.GroupId)).ToList();
                return x;
            }).ToList().AsQueryable();
            // A whitelist whose devices and groups were all stripped is marked for deletion; for
            // example one listing only device A, with A among deviceIdsWithoutPermission, is
            // removed. Nothing is written until SaveChanges.
            context.FileWhitelist.RemoveRange(deleteFileWhitelist.Where(x => !x.ListedGroups.Any() && !x.ListedDevices.Any()));
            // Same trim-then-remove pass for IoC lists, reusing the id lists computed once above.
            deleteList = deleteList.ToList().Select(x =>
            {
                x.ListedDevices = x.ListedDevices.Where(a => !deviceIdsWithoutPermission.Any(z => z == a.DeviceId)).ToList();
                x.ListedGroups = x.ListedGroups.Where(a => !groupIdsWithoutPermission.Any(z => z == a.GroupId)).ToList();
                return x;
            }).ToList().AsQueryable();
            context.IoCList.RemoveRange(deleteList.Where(x => !x.ListedGroups.Any() && !x.ListedDevices.Any()));
            deleteURLWhitelist = deleteURLWhitelist.ToList().Select(x =>
            {
                x.ListedDevices = x.ListedDevices.Where(a => !deviceIdsWithoutPermission.Any(z => z == a.DeviceId)).ToList();
                x.ListedGroups = x.ListedGroups.Where(a => !groupIdsWithoutPermission.Any(z => z == a.GroupId)).ToList();
                return x;
            }).ToList().AsQueryable();
            context.UrlWhitelist.RemoveRange(deleteURLWhitelist.Where(x => !x.ListedGroups.Any() && !x.ListedDevices.Any()));
            // Scheduled tasks and policies are only trimmed; no RemoveRange follows, so a task or
            // policy with no target left stays in its set.
            deleteScheduledTasks = deleteScheduledTasks.ToList().Select(x =>
            {
                x.ScheduledDevices = x.ScheduledDevices.Where(a => !deviceIdsWithoutPermission.Any(z => z == a.DeviceId)).ToList();
                x.ScheduledGroups = x.ScheduledGroups.Where(a => !groupIdsWithoutPermission.Any(z => z == a.GroupId)).ToList();
                return x;
            }).ToList().AsQueryable();
            deletePolicyList = deletePolicyList.ToList().Select(x =>
            {
                x.DevicePolicies = x.DevicePolicies.Where(a => !deviceIdsWithoutPermission.Any(z => z == a.DeviceId)).ToList();
                x.GroupPolicies = x.GroupPolicies.Where(a => !groupIdsWithoutPermission.Any(z => z == a.GroupId)).ToList();
                return x;
            }).ToList().AsQueryable();

            // Get the existing settings from the database for key when == 'ExcludedExtensions'.
            var existingExcludedExtensions = context.Settings
                .Where(x => x.Key == "ExcludedExtensions" && !string.IsNullOrEmpty(x.Value))
                .Select(x => x.Value.Split('|'))
                .ToList();

            // Initialize the variable that holds the new extensions.
            string extensionValue = string.Empty;

            // Rebuilds the stored extension list. An extension is kept only if this user's
            // exclusion entry for it still has a device or a group after filtering. For example,
            // "a|b|c" where b loses all its targets becomes "a|c". An extension with no matching
            // entry for this user is kept as it is.
            foreach (var extensions in existingExcludedExtensions)
            {
                foreach (var extension in extensions)
                {
                    // Only this user's record for the extension is matched. An extension whose
                    // record belongs to another user finds nothing here and passes straight into
                    // the rebuilt string.
                    var deleteState = context.ExcludePathAndExtensions.Include(x => x.ListedDevices)
                                                                       .Include(x => x.ListedGroups)
                                                                       .Include(x => x.CreatedByUser)
                                                                       .FirstOrDefault(x => x.ExcludeType == "ExcludedExtensions" &&
                                                                                                         x.CreatedByUserId == user.Id &&
                                                                                                         x.ExcludeName == extension);
                    if (deleteState != null)
                    {
                        if (deleteState.ListedDevices.Any())
                        {
                            // The helpers are called again with this record's own ids, overwriting
                            // the lists used for the entity sets above, which are no longer needed
                            // at this point.
                            deviceIdsWithoutPermission = EditUserDevicePermissions(context, deleteState.ListedDevices.Select(x => x.DeviceId).ToList(), permittedGroups);
                            deleteState.ListedDevices = deleteState.ListedDevices.Where(x => !deviceIdsWithoutPermission.Any(d => d == x.DeviceId)).ToList();
                        }

                        if (deleteState.ListedGroups.Any())
                        {
                            groupIdsWithoutPermission = EditUserGroupPermissions(deleteState.ListedGroups.Select(x => x.GroupId).ToList(), permittedGroups);
                            deleteState.ListedGroups = deleteState.ListedGroups.Where(x => !groupIdsWithoutPermission.Any(d => d == x.GroupId)).ToList();
                        }
                    }

                    // A record found with no devices and no groups, whether emptied just now or
                    // empty from the start, is removed and its extension left out. Otherwise,
                    // including when no record exists, the extension is kept.
                    if (deleteState != null && !deleteState.ListedDevices.Any() && !deleteState.ListedGroups.Any())
                    {
                        RemoveExcludePathAndExtensions(context, "ExcludedExtensions", extension);
                    }
                    else
                    {

                        // The first kept item is written bare and later ones get a '|' prefix, so
                        // the string never starts with a separator.
                        if (string.IsNullOrEmpty(extensionValue))
                        {
                            extensionValue = extension;
                        }
                        else
                        {
                            extensionValue = extensionValue + '|' + extension;
                        }
                    }
                };
            }

            // Extensions from every non-empty settings row were joined into one string, and each
            // such row now gets that same string: rows "a|b" and "c" with nothing removed both
            // become "a|b|c". If every extension was dropped, the rows are set to an empty string.
            // The final ToList is needed because Select is lazy and the assignment would otherwise
            // never run.
            context.Settings
                .Where(x => x.Key == "ExcludedExtensions" && !string.IsNullOrEmpty(x.Value))
                .ToList()
                .Select(x => { x.Value = extensionValue; return x; })
                .ToList();

            // Get the existing settings from the database for key when == 'ExcludedPaths'.
            var existingExcludedPaths = context.Settings
                .Where(x => x.Key == "ExcludedPaths" && !string.IsNullOrEmpty(x.Value))
                .Select(x => x.Value.Split('|'))
                .ToList();

            // Initialize the variable that holds the new paths.
            string pathValue = string.Empty;

            // Paths go through the same lookup, trim, remove and rebuild steps as extensions, with
            // "ExcludedPaths" as both the record type and the settings key.
            foreach (var paths in existingExcludedPaths)
            {
                foreach (var path in paths)
                {
                    var deleteState = context.ExcludePathAndExtensions.Include(x => x.ListedDevices)
                                                                      .Include(x => x.ListedGroups)
                                                                      .Include(x => x.CreatedByUser)
                                                                      .FirstOrDefault(x => x.ExcludeType == "ExcludedPaths" &&
                                                                                                         x.CreatedByUserId == user.Id &&
                                                                                                         x.ExcludeName == path);
                    if (deleteState != null)
                    {
                        if (deleteState.ListedDevices.Any())
                        {
                            // These path records were not among the sets collected at the top, so
                            // this call is where their device ids first get checked against
                            // permittedGroups.
                            deviceIdsWithoutPermission = EditUserDevicePermissions(context, deleteState.ListedDevices.Select(x => x.DeviceId).ToList(), permittedGroups);
                            deleteState.ListedDevices = deleteState.ListedDevices.Where(x => !deviceIdsWithoutPermission.Any(d => d == x.DeviceId)).ToList();
                        }

                        if (deleteState.ListedGroups.Any())
                        {
                            groupIdsWithoutPermission = EditUserGroupPermissions(deleteState.ListedGroups.Select(x => x.GroupId).ToList(), permittedGroups);
                            deleteState.ListedGroups = deleteState.ListedGroups.Where(x => !groupIdsWithoutPermission.Any(d => d == x.GroupId)).ToList();
                        }
                    }

                    if (deleteState != null && !deleteState.ListedDevices.Any() && !deleteState.ListedGroups.Any())
                    {
                        RemoveExcludePathAndExtensions(context, "ExcludedPaths", path);
                    }
                    else
                    {

                        if (string.IsNullOrEmpty(pathValue))
                        {
                            pathValue = path;
                        }
                        else
                        {
                            pathValue = pathValue + '|' + path;
                        }
                    }
                };
            }

            // Same write-back as for extensions: every non-empty ExcludedPaths row receives the
            // joined pathValue, and the trailing ToList forces the assignments.
            context.Settings
                .Where(x => x.Key == "ExcludedPaths" && !string.IsNullOrEmpty(x.Value))
                .ToList()
                .Select(x => { x.Value = pathValue; return x; })
                .ToList();

            // Every removal, trimmed collection and settings change above is tracked by the
            // context and written here in one call.
            try
            {
                context.SaveChanges();
            }
            catch (Exception ex)
            {
                // A save failure goes to the shared exception handler with Turkish selected and is
                // not rethrown, so the method returns normally either way.
                weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(ex, Language.Turkish);
            }
        }
    }
}
