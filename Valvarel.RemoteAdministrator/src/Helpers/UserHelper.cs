/*
 * Authorization checks and group-permission bookkeeping for API users, built on the EF Core
 * context. Request handlers call the check methods, which either return or throw
 * HttpResponseException with BadRequest, Unauthorized or Forbidden; before a refusal the given
 * audit log is set to Critical and written. Group and device checks go through
 * IsUserHasPermissionOnGroup, which asks CheckUserAdmin first and only then reads the user's
 * PermittedGroups, so callers must pass a user whose PermittedGroups are loaded. AddNewGroup
 * grants a group to a user, and ProcessGroupsUpwards then copies the owner's grants up the parent
 * chain of groups.
 */
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using System.Net;
using System.Web.Http;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public static partial class UserHelper
    {
        // The check itself stands in Valvarel.RemoteAdministrator.Common (UserRoleHelper), where the
        // agent service reaches it too.
        public static Task<UserHelperResponse> CheckUserAdmin(ValvarelDbContext dbContext, Guid? userId) => UserRoleHelper.CheckUserAdmin(dbContext, userId);

        /// <summary>
        /// A user who is no administrator and reaches only the groups given to them.
        /// </summary>
        public static bool IsNetworkManager(User user) =>
            user.Role != UserRole.Administrator && user.PermittedGroups != null && user.PermittedGroups.Any();

        /// <summary>
        /// Decides in a fixed order: a null user or a CheckUserAdmin message refuses; admin or
        /// permitted grants; with no groupId, the parentId alone decides; a parentId outside
        /// PermittedGroups refuses; otherwise the group must be in PermittedGroups and either
        /// created by this user or checked with Allow. Callers in this class read the grant from
        /// IsAdmin.
        /// </summary>
        public static async Task<UserHelperResponse> IsUserHasPermissionOnGroup(ValvarelDbContext dbContext, User user, Guid? groupId, Guid? parentId = null, GroupPermissionType grupPermissionType = GroupPermissionType.Undefined)
        {
            // A missing user is refused with the "userNotFound" message rather than an exception.
            if (user == null)
            {
                return await Task.FromResult<UserHelperResponse>(new UserHelperResponse(false, "userNotFound", false));
            }

            // An error message from the admin check outranks everything else and is passed through
            // unchanged.
            var response = await CheckUserAdmin(dbContext, user.Id);

            if (!string.IsNullOrEmpty(response.Message))
            {
                return await Task.FromResult<UserHelperResponse>(new UserHelperResponse(false, response.Message, false));
            }

            if (response.IsAdmin || response.IsPermitted)
            {
                return await Task.FromResult(new UserHelperResponse(true, string.Empty, response.IsPermitted));
            }
            else if ((groupId == null || groupId == Guid.Empty))
            {
                // Example: groupId empty and parentId P, with P in PermittedGroups, grants; with P
                // absent, the call falls through to the parent check below and is refused.
                if (parentId != null
                    && parentId != Guid.Empty
                    && user.PermittedGroups.Any(p => p.GroupId == parentId))
                {
                    return await Task.FromResult(new UserHelperResponse(true, string.Empty, false));
                }
                else if (parentId == null || parentId == Guid.Empty)
                {
                    return await Task.FromResult(new UserHelperResponse(false, string.Empty, false));
                }
            }

            // This check applies whenever a parent is named, so a permitted group under a parent
            // the user lacks is still refused.
            if ((parentId != null && parentId != Guid.Empty)
                && !user.PermittedGroups.Any(p => p.GroupId == parentId))
            {
                return await Task.FromResult(new UserHelperResponse(false, string.Empty, false));
            }

            // At this point groupId is always non-empty, because the empty-group cases above have
            // all returned.
            var group = user.PermittedGroups.FirstOrDefault(p => p.GroupId == groupId);

            if (group != null)
            {
                // Example: group G is in PermittedGroups but was created by another user; with
                // Undefined it is refused, with Allow it is granted.
                if (group.CreatedByUserId == user.Id || grupPermissionType == GroupPermissionType.Allow)
                    return await Task.FromResult(new UserHelperResponse(true, string.Empty, false));
            }

            return await Task.FromResult(new UserHelperResponse(false, string.Empty, false));
        }

        /// <summary>
        /// Returns without effect on empty ids or an unknown user. The user is loaded with
        /// PermittedGroups so an existing grant for the group can be found and updated in place.
        /// </summary>
        public static async Task AddNewGroup(ValvarelDbContext dbContext, Guid userId, Guid groupId, bool isUnderPartnerGroup = false)
        {
            if (userId == Guid.Empty || groupId == Guid.Empty)
            {
                return;
            }

            var user = await dbContext.Users.Include(x => x.PermittedGroups).FirstOrDefaultAsync(x => x.Id == userId);

            if (user != null)
            {
                var group = user.PermittedGroups.Where(x => x.GroupId == groupId).FirstOrDefault();

                if (group == null)
                {
                    // The new grant is saved at once so the rows added below and by
                    // ProcessGroupsUpwards are queried against stored data.
                    await dbContext.PermittedGroups.AddAsync(new PermittedGroup(userId, userId, groupId));
                    await dbContext.SaveChangesAsync();
                }
                else
                {
                    // For partners, or groups under a partner group, the user is also recorded as
                    // permitted over itself.
                    if (user.Role == UserRole.Partner || isUnderPartnerGroup)
                    {
                        var relation = new PermittedUsers()
                        {
                            Id = Guid.NewGuid(),
                            UserId = user.Id,
                            PermittedUserId = user.Id
                        };

                        dbContext.PermittedUsers.Add(relation);
                        await dbContext.SaveChangesAsync();
                    }

                    // The entity is tracked through the Include above, so this change is persisted
                    // by the final SaveChangesAsync.
                    group.CreatedByUserId = userId;
                }

                var currentGroup = dbContext.Groups.FirstOrDefault(x => x.Id == groupId);

                if (currentGroup != null)
                {
                    // Only groups with a parent start the upward copy; a top-level group has no
                    // ancestor owners to update.
                    if (currentGroup.ParentId != null)
                    {

                        if (isUnderPartnerGroup)
                        {
                            // The group is also granted to the owner of its direct parent group;
                            // that group's UserId must have a value, since Value is read directly.
                            var partnerUserGroup = dbContext.Groups.FirstOrDefault(x => x.Id == currentGroup.ParentId);
                            if (partnerUserGroup != null)
                            {
                                var partnerGroup = new PermittedGroup()
                                {
                                    Id = Guid.NewGuid(),
                                    GroupId = currentGroup.Id,
                                    UserId = partnerUserGroup.UserId.Value
                                };
                                dbContext.PermittedGroups.Add(partnerGroup);
                                dbContext.SaveChanges();
                            }
                        }
                        ProcessGroupsUpwards(dbContext, currentGroup);
                    }
                }

                await dbContext.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Recursive climb through ParentId. At each level, every group id and permitted user id
        /// granted to the owner of currentGroup is copied to the owner of its parent, skipping
        /// pairs already stored. Example: A (owner u1) under B (u2) under C (u3): the call for A
        /// copies u1's grants to u2, then the call for B copies u2's grants, now including u1's, to
        /// u3. It stops when no parent group is found.
        /// </summary>
        public static void ProcessGroupsUpwards(ValvarelDbContext dbContext, Group currentGroup)
        {
            var parentGroup = dbContext.Groups.FirstOrDefault(x => x.Id == currentGroup.ParentId);
            if (parentGroup != null)
            {
                // Both lists are materialized before adding rows, so rows added in the loops do
                // not change what is being iterated.
                var subgroupsToAdd = dbContext.PermittedGroups
                    .Where(x => x.UserId == currentGroup.UserId)
                    .Select(x => x.GroupId)
                    .ToList();

                var userIdsToAdd = dbContext.PermittedUsers
                    .Where(x => x.UserId == currentGroup.UserId)
                    .Select(x => x.PermittedUserId)
                    .ToList();

                foreach (var groupId in subgroupsToAdd)
                {
                    // The duplicate check queries the database, so each add is saved at once;
                    // otherwise a repeated id in the list would be inserted twice.
                    var subGroup = dbContext.PermittedGroups.FirstOrDefault(x => x.UserId == parentGroup.UserId && x.GroupId == groupId);
                    if (subGroup == null)
                    {
                        var newSubGroup = new PermittedGroup()
                        {
                            Id = Guid.NewGuid(),
                            GroupId = groupId,
                            UserId = parentGroup.UserId.Value
                        };
                        dbContext.PermittedGroups.Add(newSubGroup);
                        dbContext.SaveChanges();
                    }
                }

                foreach (var userId in userIdsToAdd)
                {
                    var subUser = dbContext.PermittedUsers.FirstOrDefault(x => x.UserId == parentGroup.UserId && x.PermittedUserId == userId);
                    if (subUser == null)
                    {
                        var newSubUser = new PermittedUsers()
                        {
                            Id = Guid.NewGuid(),
                            UserId = parentGroup.UserId.Value,
                            PermittedUserId = userId
                        };
                        dbContext.PermittedUsers.Add(newSubUser);
                        dbContext.SaveChanges();
                    }
                }

                // Recursing after both loops ensures the parent's owner already holds everything
                // copied at this level before it is passed on.
                ProcessGroupsUpwards(dbContext, parentGroup);
            }
        }

        /// <summary>
        /// Returns silently when access is allowed and throws otherwise. A precomputed
        /// checkUserAdminResponse skips a second admin query. The Guid list takes precedence over
        /// the string array; if both are null or empty, nothing is checked. With isDevice, ids name
        /// devices and the device's group is checked instead.
        /// </summary>
        public static async Task CheckUserPermittedGroupAsync(ValvarelDbContext dbContext, User user, AuditLog auditLog, List<Guid>? selectedGroupOrDeviceGuids = null, string[]? selectedGroupOrDeviceStrs = null, bool isDevice = false, UserHelperResponse? checkUserAdminResponse = null)
        {
            checkUserAdminResponse = checkUserAdminResponse ?? await UserHelper.CheckUserAdmin(dbContext, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                // Only this BadRequest path awaits the async audit write; the Forbidden paths use
                // the synchronous CreateAuditLog helper.
                auditLog.AuditLogSeverity = AuditLogSeverity.Critical;
                await dbContext.CreateAuditLogAsync(auditLog, user);
                throw new HttpResponseException(HttpStatusCode.BadRequest);
            }
            else if (checkUserAdminResponse.IsAdmin || checkUserAdminResponse.IsPermitted)
            {
                return;
            }

            Guid? groupId = null;

            // Builds the filter for devices reachable through the user's permitted groups; it is
            // applied per device below.
            var expressionGetAllDevices = ExpressionHelper.DevicesCreateWhereExpressionForGroupId(dbContext, user.PermittedGroups.Select(x => x.GroupId), user?.Culture);
            // Reads each permitted group's Group navigation, so the user must be loaded with it.
            var isDynamicCheck = user.PermittedGroups.Any(x => x.Group.Type != GroupType.Normal);

            // Use selectedGroupOrDeviceGuids if available
            if (selectedGroupOrDeviceGuids != null && selectedGroupOrDeviceGuids.Any())
            {
                foreach (var id in selectedGroupOrDeviceGuids)
                {
                    groupId = id;
                    if (isDevice)
                    {
                        // Unknown device ids are skipped rather than refused.
                        var device = await dbContext.Devices.FindAsync(id);
                        if (device == null)
                        {
                            continue;
                        }
                        var isInPermittedDevices = dbContext.Devices.AsNoTracking().Where(expressionGetAllDevices).Select(x => x.Id).ToList().Contains(id);
                        // A device already reachable through the filter is accepted without a
                        // group check, but only when the user holds at least one non-Normal group.
                        if (expressionGetAllDevices != null && isInPermittedDevices && isDynamicCheck)
                        {
                            continue;
                        }
                        groupId = device.GroupId;
                    }
                    // With Allow, any group present in PermittedGroups passes, whoever created it;
                    // the first refused id ends the loop with Forbidden.
                    var response = await UserHelper.IsUserHasPermissionOnGroup(dbContext, user, groupId, grupPermissionType: GroupPermissionType.Allow);
                    if (!response.IsAdmin)
                    {
                        CreateAuditLog(dbContext, user, auditLog);
                        throw new HttpResponseException(HttpStatusCode.Forbidden);
                    }
                }
            }
            // Otherwise, use selectedGroupOrDeviceStrs if available
            else if (selectedGroupOrDeviceStrs != null && selectedGroupOrDeviceStrs.Any())
            {
                foreach (var groupOrDeviceGuid in selectedGroupOrDeviceStrs)
                {
                    // Strings that do not parse, or parse to an empty Guid, are skipped silently.
                    var isValidGroupOrDeviceId = Guid.TryParse(groupOrDeviceGuid, out Guid id);
                    if (isValidGroupOrDeviceId && id != Guid.Empty)
                    {
                        groupId = id;
                        if (isDevice)
                        {
                            var device = await dbContext.Devices.FindAsync(id);
                            if (device == null)
                            {
                                continue;
                            }
                            var isInPermittedDevices = dbContext.Devices.AsNoTracking().Where(expressionGetAllDevices).Select(x => x.Id).ToList().Contains(id);
                            if (expressionGetAllDevices != null && isInPermittedDevices && isDynamicCheck)
                            {
                                continue;
                            }
                            groupId = device.GroupId;
                        }
                        var response = await UserHelper.IsUserHasPermissionOnGroup(dbContext, user, groupId, grupPermissionType: GroupPermissionType.Allow);
                        if (!response.IsAdmin)
                        {
                            CreateAuditLog(dbContext, user, auditLog);
                            throw new HttpResponseException(HttpStatusCode.Forbidden);
                        }
                        id = Guid.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Same admin gate as the group check. Each parsed, non-empty id that names an existing
        /// user must be the caller or appear in PermittedUsers under the caller; malformed or
        /// unknown ids are skipped, and the first refusal throws Forbidden.
        /// </summary>
        public static async Task CheckPermittedUserAsync(ValvarelDbContext dbContext, User user, AuditLog auditLog, string[]? selectedUserStrs = null, UserHelperResponse? checkUserAdminResponse = null)
        {
            checkUserAdminResponse = checkUserAdminResponse ?? await UserHelper.CheckUserAdmin(dbContext, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Critical;
                await dbContext.CreateAuditLogAsync(auditLog, user);
                throw new HttpResponseException(HttpStatusCode.BadRequest);
            }
            else if (checkUserAdminResponse.IsAdmin || checkUserAdminResponse.IsPermitted)
            {
                return;
            }

            Guid? userId = null;

            if (selectedUserStrs != null && selectedUserStrs.Any())
            {
                foreach (var selectedUserGuid in selectedUserStrs)
                {
                    var isValidUserId = Guid.TryParse(selectedUserGuid, out Guid id);
                    if (isValidUserId && id != Guid.Empty)
                    {
                        var selectedUser = await dbContext.Users.FindAsync(id);
                        if (selectedUser != null)
                        {
                            userId = selectedUser.Id;
                            var selectedUserId = selectedUser.Id;
                            // A user is always permitted over itself, even without a
                            // PermittedUsers row.
                            var isPermittedUser = selectedUserId == user.Id
                                || await dbContext.PermittedUsers.AnyAsync(x => x.UserId == user.Id && x.PermittedUserId == selectedUserId);
                            if (!isPermittedUser)
                            {
                                CreateAuditLog(dbContext, user, auditLog);
                                throw new HttpResponseException(HttpStatusCode.Forbidden);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Missing or soft-deleted users get Unauthorized; the audit log is written only when one
        /// is supplied.
        /// </summary>
        public static void CheckUser(ValvarelDbContext dbContext, User user, AuditLog? auditLog = null)
        {
            if (user is null || user.IsDeleted)
            {
                CreateAuditLog(dbContext, user, auditLog);
                throw new HttpResponseException(HttpStatusCode.Unauthorized);
            }
        }

        /// <summary>
        /// At least one of the two PageId values must be given and must pass the HasAll check
        /// against the user's matching field; if both are Undefined the call always refuses.
        /// CheckUser runs first, so the user is non-null before its fields are read.
        /// </summary>
        public static void CheckUserPermission(ValvarelDbContext dbContext, User user, PageId writePermissionId, PageId sumOfPageId = PageId.Undefined, AuditLog? auditLog = null)
        {
            CheckUser(dbContext, user, auditLog);
            if (sumOfPageId != PageId.Undefined && !user.SumOfPageId.HasAll(sumOfPageId))
            {
                CreateAuditLog(dbContext, user, auditLog);
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }

            if (writePermissionId != PageId.Undefined && !user.WritePermissionId.HasAll(writePermissionId))
            {
                CreateAuditLog(dbContext, user, auditLog);
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }

            if (sumOfPageId == PageId.Undefined && writePermissionId == PageId.Undefined)
            {
                CreateAuditLog(dbContext, user, auditLog);
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }
        }

        /// <summary>
        /// Does nothing without a log; otherwise marks it Critical and writes it synchronously with
        /// the acting user.
        /// </summary>
        private static void CreateAuditLog(ValvarelDbContext dbContext, User user, AuditLog? auditLog)
        {
            if (auditLog != null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Critical;
                dbContext.CreateAuditLog(auditLog, user);
            }
        }
    }
}
