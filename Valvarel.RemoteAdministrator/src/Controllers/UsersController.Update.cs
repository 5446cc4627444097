/*
 * Handles the POST that updates a user account and ends in one of two paths, chosen by whether the
 * caller passes the Users-page permission check. A caller who fails the check may still edit their
 * own profile fields and password. A permitted caller can also change name, role, page
 * permissions, group membership, IP allow-list and login-time restrictions. Change flags are
 * computed up front from the stored entity, before either path mutates it. Those flags decide at
 * the end whether the target's live SignalR sessions are told to terminate. Each outcome, success
 * or rejection, is written to the audit log through the same AuditLog instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Hubs;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Options;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class UsersController : Controller
    {
        /// <summary>
        /// Requires a JWT bearer caller; the route id picks the user for the early checks, while
        /// the permitted path later reloads the target by the body's Id.
        /// </summary>
        [HttpPost("{id}"), Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
        public async Task<IActionResult> UpdateUser(Guid id, [FromBody] UserDto userDto)
        {
            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            // The request's own session, which a password change leaves open.
            var currentTokenId = Guid.TryParse(Request.Cookies["refresh_id"], out var refreshId) ? refreshId : Guid.Empty;

            // One AuditLog object is reused for every outcome below; its severity, details and
            // action type are filled in at whichever return is taken.
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Modify,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.User
            };

            if (!ModelState.IsValid)
            {
                // Invalid model state is delegated to the helper, which receives the audit log and
                // produces the response.
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, currentUser);
            }

            // PermittedGroups is included so the group comparison below sees the stored
            // memberships.
            var existingUser =
                  await _context.Users.Include(x => x.PermittedGroups).FirstOrDefaultAsync(x => x.Id == id);

            if (existingUser == null)
                return NotFound();

            // Only an Administrator may promote a non-administrator to Administrator; anyone else
            // gets 403 and an Error audit entry.
            if (userDto.Role == UserRole.Administrator && existingUser.Role != UserRole.Administrator && currentUser.Role != UserRole.Administrator)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return StatusCode(StatusCodes.Status403Forbidden);
            }

            // Name comparison ignores case, so renaming "Bob" to "bob" does not count as an
            // identity change.
            var identityControl = !string.Equals(existingUser.Name, userDto.Name, StringComparison.OrdinalIgnoreCase);

            // A new password is detected by hashing it and comparing with the stored hash, which
            // only works if HashPassword returns the same string for the same input; an empty
            // password never counts.
            var passwordChanged = !string.IsNullOrEmpty(userDto.Password) && !string.Equals(existingUser.Password, PasswordHasher.HashPassword(userDto.Password));
            // SequenceEqual is order-sensitive: stored groups [A, B] against requested [B, A]
            // count as changed.
            var groupsChanged = !existingUser.PermittedGroups.Select(g => g.GroupId).SequenceEqual(userDto.PermittedGroupIds);
            // Permission changes are ignored for a user who is already an Administrator, because
            // administrators are forced to full permissions further down.
            var isPermissionChanged = (existingUser.SumOfPageId != userDto.SumOfPageId || existingUser.WritePermissionId != userDto.WritePermissionId) && existingUser.Role != UserRole.Administrator;
                                         
            // The restriction DTO is compared as serialized JSON against the stored string, with
            // an ordinal comparison, so any formatting difference also counts as a change.
            var userRestrictionDto = JsonConvert.SerializeObject(userDto.LoginUserRestrictionDto);
            var isLoginUserRestrictionChanged = !string.Equals(existingUser.LoginUserRestriction, userRestrictionDto, StringComparison.Ordinal);

            User user;

            try
            {
                // The audit log is passed only when editing someone else, so a failed check on
                // one's own account is not logged here.
                UserHelper.CheckUserPermission(_context, currentUser, PageId.Users,
                        PageId.Undefined, currentUser.Id == id ? null : auditLog);
            }
            catch (Exception)
            {
                // Without permission a user may only update their own account
                if (currentUser.Id == id)
                {
                    // This path reloads the user without groups, since group membership is never
                    // touched here.
                    user = await _context.Users
                        .FirstOrDefaultAsync(x => x.Id == id);

                    if (user is null)
                        return BadRequest();

                    // Even though Name is never copied in this path, a request naming either
                    // default admin account is rejected with a Warning entry.
                    if (userDto.Name.ToLower() == GeneralVariables.DefaultLocalAdmin || userDto.Name.ToLower() == GeneralVariables.DefaultRemoteAdmin
                    )
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                        await _context.CreateAuditLogAsync(auditLog, currentUser);
                        return BadRequest("UserAlreadyExists");
                    }

                    auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                    // The audit detail records the user's name as it stands before the update.
                    var logDetail = user.Name;

                    //Full name null geliyor
                    if (user.FullName == null)
                        user.FullName = string.Empty;

                    auditLog.Details = logDetail;
                    await _context.CreateAuditLogAsync(auditLog, currentUser);

                    // Only the fields listed below are copied from the mapped DTO; name, role,
                    // permissions, groups and IP settings stay as stored.
                    var newUser = _mapper.Map<User>(userDto);

                    user.Description = newUser.Description;
                    user.Email = newUser.Email;
                    user.FullName = newUser.FullName;
                    user.PhoneNumber = newUser.PhoneNumber;
                    user.DefaultPagination = newUser.DefaultPagination;
                    user.Culture = newUser.Culture;
                    user.ThemeMode = newUser.ThemeMode;
                    user.IsSingleSession = newUser.IsSingleSession;
                    user.Is2FAEnabled = newUser.Is2FAEnabled;

                    // Culture was already replaced above, so the policy error message below
                    // follows the culture sent in the request.
                    if (!string.IsNullOrEmpty(newUser.Password))
                    {
                        // The helper's result is only acted on when it is a
                        // BadRequestObjectResult; any other result lets the update continue.
                        var passwordValidationResult = PasswordHelper.ValidatePasswordRules(user, userDto, _context);

                        if (passwordValidationResult is BadRequestObjectResult badRequestResult)
                            return badRequestResult;

                        // The password policy is a JSON blob under the "PasswordPolicySettings"
                        // setting key; without it no password change is possible.
                        var passwordPolicy = _context.Settings.FirstOrDefault(x =>
                            x.Key == "PasswordPolicySettings");

                        if (passwordPolicy == null)
                        {
                            // Returns the Turkish message only for culture "tr"; every other
                            // culture gets English.
                            return BadRequest(user.Culture == "tr" ? "Şifre politikası yapılandırılmamış." : "Password policy not configured.");
                        }

                        var passwordPolicyDto =
                            JsonConvert.DeserializeObject<PasswordPolicyDto>(passwordPolicy.Value);

                        var passwordValidationErrors =
                            ValidatePassword(userDto.Password, passwordPolicyDto, user.Culture);

                        // ValidatePassword returns an array of messages, and any non-empty array
                        // rejects the request before the hash is stored.
                        if (passwordValidationErrors.Length > 0)
                        {
                            return BadRequest(passwordValidationErrors);
                        }

                        // The hash replaces the stored password only after policy validation
                        // passes.
                        user.Password = PasswordHasher.HashPassword(userDto.Password);

                        // Invalidate all active sessions for the user except the current one
                        var activeSessions = _context.UserTokens
                            .Where(x => x.UserId == user.Id && x.Id != currentTokenId && x.ExpireTime > DateTime.UtcNow);

                        if (activeSessions is not null)
                        {
                            // Other unexpired tokens are ended by setting their expiry to now; the
                            // change is persisted by the save below.
                            await activeSessions.ForEachAsync(x => x.ExpireTime = DateTime.UtcNow);

                        }

                        // The time the password was changed is recorded in UTC.
                        user.LastPasswordChange = DateTime.UtcNow;
                    }

                    // One save persists the profile fields, the new password and the expired
                    // tokens together.
                    await _context.SaveChangesAsync();

                    // Check if any of the properties have changed and if the user is not verified
                    if ((identityControl || passwordChanged || groupsChanged || isPermissionChanged ||
                         isLoginUserRestrictionChanged) && !user.IsVerified)
                    {
                        // Kullanıcının tüm aktif oturumlarını bul ve sonlandır
                        if (SessionManagementHub.UserSessions.TryGetValue(
                                existingUser.Id,
                                out var sessions))
                        {
                            // Each tracked connection of the user is asked to end its session; the
                            // dictionary entry is then removed so later lookups find none.
                            foreach (var session in sessions)
                            {
                                await _hub.Clients.Client(session.ConnectionId)
                                    .SendAsync("terminateSession");
                            }

                            // Oturum bilgisini listeden temizle
                            SessionManagementHub.UserSessions.TryRemove(
                                existingUser.Id, out _); // Oturum bilgisini bellekten sil
                        }
                        else
                        {
                            // No tracked connections is not an error; the update still succeeds.
                            Console.WriteLine($"No active sessions found for user {existingUser.Id}.");
                        }
                    }

                    // Live sessions are only terminated for unverified users when one of the
                    // precomputed flags is set.
                    return Ok(true);
                }

                // A caller lacking permission who targets another user gets a bare 400.
                return BadRequest();
            }

            // From here on the caller holds the permission; groups are loaded again because
            // membership is rebuilt below.
            user = await _context.Users
                .Include(x => x.PermittedGroups)
                .FirstOrDefaultAsync(x => x.Id == userDto.Id);

            if (user == null)
            {
                // A missing target is logged as a Warning before the 404.
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return NotFound();
            }
                
            // The password branch runs when OldPassword is supplied, but it validates and hashes
            // userDto.Password as the new value.
            if (!string.IsNullOrEmpty(userDto.OldPassword))
            {
                var passwordValidationResult = PasswordHelper.ValidatePasswordRules(user, userDto, _context);

                if (passwordValidationResult is BadRequestObjectResult badRequestResult)
                    return badRequestResult;

                var passwordPolicy = _context.Settings.FirstOrDefault(x =>
                    x.Key == "PasswordPolicySettings");

                if (passwordPolicy == null)
                {
                    return BadRequest(user.Culture == "tr" ? "Şifre politikası yapılandırılmamış." : "Password policy not configured.");
                }

                var passwordPolicyDto =
                    JsonConvert.DeserializeObject<PasswordPolicyDto>(passwordPolicy.Value);

                var passwordValidationErrors =
                    ValidatePassword(userDto.Password, passwordPolicyDto, user.Culture);

                if (passwordValidationErrors.Length > 0)
                {
                    return BadRequest(passwordValidationErrors);
                }

                // Stored as a hash only after the policy checks pass; expiry of other sessions
                // follows the same rule as the self-service path.
                user.Password = PasswordHasher.HashPassword(userDto.Password);

                // Invalidate all active sessions for the user except the current one
                var activeSessions = _context.UserTokens
                    .Where(x => x.UserId == user.Id && x.Id != currentTokenId && x.ExpireTime > DateTime.UtcNow );

                if (activeSessions is not null)
                {
                    await activeSessions.ForEachAsync(x => x.ExpireTime = DateTime.UtcNow);
                }
                    
                user.LastPasswordChange = DateTime.UtcNow;
            }

            // The pre-update name is kept so a rename can be audited as "old|new".
            var oldName = user.Name;

            // Callers may not change their own role; attempting it is logged as a Warning.
            if (currentUser.Id == userDto.Id && currentUser.Role != userDto.Role)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;

                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return BadRequest("UserRoleCannotBeChanged");
            }
            // Exact-match lookup of every user already holding the requested name.
            var users = await _context.Users
                .Where(x => x.Name == userDto.Name)
                .ToListAsync();

            // Rejects when more than one user has the name and none is local, when the new name is
            // the default local admin unless the caller is that account, or when the target is the
            // default remote admin unless the caller is that account.
            if ((users.Count > 1 && !users.Any(x => x.IsLocalUser)) || (userDto.Name.ToLower() == GeneralVariables.DefaultLocalAdmin && currentUser.Name.ToLower() != GeneralVariables.DefaultLocalAdmin) || (user.Name.ToLower() == GeneralVariables.DefaultRemoteAdmin && currentUser.Name.ToLower() != GeneralVariables.DefaultRemoteAdmin))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return BadRequest("UserAlreadyExists");
            }

            // With exactly one match, rejects when it is a different, non-local user, or when the
            // target is a default admin account edited by someone else.
            if (users.Count == 1 && ((users.FirstOrDefault()?.Id != userDto.Id && //user farklı ise
                users.FirstOrDefault()?.IsLocalUser == false) || (user.Name.ToLower() == GeneralVariables.DefaultLocalAdmin && currentUser.Name.ToLower() != GeneralVariables.DefaultLocalAdmin) || (user.Name.ToLower() == GeneralVariables.DefaultRemoteAdmin && currentUser.Name.ToLower() != GeneralVariables.DefaultRemoteAdmin))
            )
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return BadRequest("UserAlreadyExists");
            }
            // The mapped copy supplies the new values; permissions are adjusted on it before being
            // written to the entity.
            var userNewValues = _mapper.Map<User>(userDto);

            // Reset 2FA and verification when another user's e-mail changes
            if (currentUser.Id != user.Id && user.Email != userNewValues.Email)
            {
                user.Is2FAEnabled = false;
                user.IsVerified = false;
            }
            else
            {
                user.Is2FAEnabled = userNewValues.Is2FAEnabled;
            }

            user.Name = userNewValues.Name;
            user.FullName = userNewValues.FullName;
            user.Description = userNewValues.Description;
            user.Email = userNewValues.Email;
            user.Culture = userNewValues.Culture;
            user.PhoneNumber = userNewValues.PhoneNumber;
            user.IsRegisterDeviceEnable = userNewValues.IsRegisterDeviceEnable;
            user.IsLoginEnable = userNewValues.IsLoginEnable;
            user.IsSingleSession = userNewValues.IsSingleSession;
            // The IP list is taken straight from the DTO rather than the mapped copy.
            user.PermittedIpAddresses = userDto.PermittedIpAddresses;
            user.ThemeMode = userNewValues.ThemeMode;
            user.ExpireTime = userNewValues.ExpireTime;
            
            //remove the blocked ip address which is just added to user
            var ipList = user.PermittedIpAddresses?.Split(";") ?? Array.Empty<string>();

            foreach (var address in ipList)
            {
                // Any address now allowed for the user is removed from the block list, with a save
                // after each removal.
                var blockedIp = _context.BlockedIpAddresses
                    .FirstOrDefault(x => x.IpAddress == address);

                if (blockedIp is not null)
                {
                    _context.BlockedIpAddresses.Remove(blockedIp);
                    await _context.SaveChangesAsync();
                }
            }
                
            user.DefaultPagination = userNewValues.DefaultPagination;
            // The role is set before the permission block, so the checks below see the new role.
            user.Role = userDto.Role;

            if (userDto.Role == UserRole.Administrator)
            {
                // Administrators get full read and write page flags and an empty group list, which
                // later clears all their group memberships.
                userNewValues.SumOfPageId = PageId.Full;
                userNewValues.WritePermissionId = PageId.Full;
                userDto.PermittedGroupIds = new List<Guid>();
            }
            else
            {
                // Other roles have administrator-only flags removed; a User also gets the Users
                // page added, e.g. SumOfPageId with only Dashboard becomes Dashboard | Users.
                var removedUser = RemoveAdminPermissionsFromUser(userNewValues);
                userNewValues.SumOfPageId = user.Role == UserRole.User ? removedUser.SumOfPageId | PageId.Users : removedUser.SumOfPageId; //viewer için
                userNewValues.WritePermissionId = user.Role == UserRole.User ? removedUser.WritePermissionId | PageId.Users : removedUser.WritePermissionId;
            }

            // The restriction is saved and audited only when one is supplied and its JSON differs
            // from the stored one.
            if (userDto.LoginUserRestrictionDto != null && isLoginUserRestrictionChanged)
            {
                user.LoginUserRestriction = userRestrictionDto;
                await _context.SaveChangesAsync();

                var loginRestrictionEnable = userDto.LoginUserRestrictionDto.IsLoginRestrictionEnable;
                var dayNumbers =
                    TimeRangeHelper.GetDayNumbersFromSumOfDayIds(userDto.LoginUserRestrictionDto.SumOfDayIds);
                var timeRange = TimeRangeHelper.GetTimeRangeString(userDto.LoginUserRestrictionDto.StartHour,
                    userDto.LoginUserRestrictionDto.StartMinute,
                    userDto.LoginUserRestrictionDto.EndHour, userDto.LoginUserRestrictionDto.EndMinute,
                    userDto.LoginUserRestrictionDto.IsAllDay);

                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                // Details are pipe-separated: name, enabled flag, day numbers, all-day flag and
                // time range.
                auditLog.Details =
                    $"{user.Name}|{loginRestrictionEnable}|{dayNumbers}|{userDto.LoginUserRestrictionDto.IsAllDay}|{timeRange}";
                auditLog.AuditLogActionType = AuditLogActionType.LoginUserRestrictionSettingsModify;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
            }

            // Generate a new list from permittedGroup objects.
            var userGroups = _context.Groups
                .Where(x => userDto.PermittedGroupIds.Any(g => g == x.Id) && (x.Type == GroupType.Normal)) //sadece machine ve machine policy grpları kabul ediyoruz
                .Select(x => new PermittedGroup(user.Id, currentUser.Id, x.Id)).ToList();

            if (user.PermittedGroups.Any())
            {
                // EditUserPermissions runs only if some existing group is missing from the new
                // list and the new list is not empty.
                if (!user.PermittedGroups.All(x => userGroups.Any(g => g.GroupId == x.GroupId)))
                {
                    if (userGroups.Any())
                    {
                        UserHelper.EditUserPermissions(_context, userGroups.ToList(), user);
                    }
                }
            }
            else if (userGroups.Any())
            {
                // A user with no groups so far gets the helper call whenever at least one valid
                // group was requested.
                UserHelper.EditUserPermissions(_context, userGroups.ToList(), user);
            }

            // Existing links are kept aside before the collection is cleared, so links for
            // still-requested groups can be re-added as the same objects.
            var userPermittedGroups = user.PermittedGroups.ToList();
            user.PermittedGroups.Clear();

            // Change Current culture of current user.
            Response.Cookies.Append("culture", user.Culture, new CookieOptions { HttpOnly = true });

            user.SumOfPageId = userNewValues.SumOfPageId;

            user.WritePermissionId = userNewValues.WritePermissionId;

            // Favorite pages must remain a subset of viewable pages.
            if (user.FavoritePageId != PageId.Undefined)
            {
                // Favori sayfaların tüm sayfalar içinde oldugndan emın ol.
                var allFavPage = Enum.GetValues(typeof(PageId)).Cast<PageId>().Where(x => (ulong)(long)x != 0).ToList();
                foreach (var page in allFavPage)
                {
                    if (!user.SumOfPageId.HasFlag(page) &&
                        user.FavoritePageId.HasFlag(page))
                    {
                        // A favorite page the user can no longer view is cleared, e.g. favorites
                        // A|B with viewable A become A.
                        user.FavoritePageId = user.FavoritePageId & ~page;
                    }
                }
            }

            // Saves the field changes and cleared group collection before the links are rebuilt.
            await _context.SaveChangesAsync();

            var permittedGroups = new List<PermittedGroup>();

            foreach (var permittedGroup in userGroups)
            {
                // An existing link for the same group is reused; otherwise the newly built one is
                // added.
                var permittedGroupObject =
                    userPermittedGroups.FirstOrDefault(x => x.GroupId == permittedGroup.GroupId) ?? permittedGroup;

                permittedGroups.Add(permittedGroupObject);
            }

            // The rebuilt links are added and persisted in the following save.
            await _context.PermittedGroups.AddRangeAsync(permittedGroups);

            await _context.SaveChangesAsync();

            auditLog.AuditLogSeverity =
                AuditLogSeverity.Information;

            // Audit details hold the current name, or "old|new" with the ModifyUserName action
            // when the name changed.
            var valueSeparator = user.Name;

            if (!oldName.Equals(user.Name))
            {
                valueSeparator = $"{oldName}|{user.Name}";
                auditLog.AuditLogActionType = AuditLogActionType.ModifyUserName;
            }

            auditLog.Details = valueSeparator;
            // This audit entry follows any restriction entry written above with the same AuditLog
            // object.
            await _context.CreateAuditLogAsync(auditLog, currentUser);

            // Check if any of the properties have changed and if the user is not verified
            if ((identityControl || passwordChanged || groupsChanged || isPermissionChanged ||
                 isLoginUserRestrictionChanged) && !user.IsVerified)
            {
                // Check if there is any active session for the user
                if (SessionManagementHub.UserSessions.TryGetValue(existingUser.Id, out var sessions))
                {
                    // Session termination follows the same rule as the self-service path, keyed by
                    // the route id.
                    foreach (var session in sessions)
                    {
                        await _hub.Clients.Client(session.ConnectionId)
                            .SendAsync("terminateSession");
                    }

                    // Oturum bilgisini listeden temizle
                    SessionManagementHub.UserSessions.TryRemove(
                        existingUser.Id, out _); // Oturum bilgisini bellekten sil
                }
                else
                {
                    // Finding no connections still ends in success.
                    Console.WriteLine($"No active sessions found for user {existingUser.Id}.");
                }
            }

            // Returns true once all changes and audit entries are saved.
            return Ok(true);
        }
    }
}
