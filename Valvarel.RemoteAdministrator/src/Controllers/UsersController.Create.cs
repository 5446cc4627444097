/*
 * Creates a user account from a posted UserDto, writes an audit log entry on each outcome except
 * invalid model state (handed to a helper), and returns a password-reset link for the new account.
 * The action rejects an empty body, invalid model state, an administrator created by a
 * non-administrator, reserved names and names held by a non-local user. It then sets the
 * permission masks, hashes a password and fills defaults, and saves the user before creating the
 * rows that reference its Id. Those rows are permitted-user links, inherited partner settings and
 * permitted groups.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Security;
using Valvarel.RemoteAdministrator.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Microsoft.AspNetCore.RateLimiting;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class UsersController : Controller
    {
        [HttpPost("CreateUser")]
        public async Task<IActionResult> CreateUser([FromBody] UserDto userDto)
        {
            // The audit entry is built before any check so every exit path can record it, with
            // severity set to match the outcome.
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Create,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.User
            };
            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            // This runs before the null-body check, so the permission check sees requests with an
            // empty body too.
            UserHelper.CheckUserPermission(_context, currentUser, PageId.Users, default, auditLog);
            if (userDto == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return BadRequest();
            }
            else if (!ModelState.IsValid)
            {
                // Invalid model state is answered by the helper, which receives the audit entry
                // and produces the response itself.
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, currentUser);
            }
            else if (userDto.Role == UserRole.Administrator && currentUser.Role != UserRole.Administrator)
            {
                // A caller who is not an administrator may not create an administrator, so the
                // request is logged as an error and answered with 403.
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return StatusCode(StatusCodes.Status403Forbidden);
            }
            var user = _mapper.Map<User>(userDto);
            var sameLocalUser = _context.Users.FirstOrDefault(x => x.Name == user.Name);
            var sameUser = _context.Users.FirstOrDefault(x => x.Name == user.Name && x.IsLocalUser == false);
            // The first clause looks at whichever user with this name is found first, and the
            // second rejects the name if any non-local user holds it. A name used only by local
            // accounts therefore passes, while one held by a directory account fails. Both
            // reserved names are compared against the lowercased name.
            if ((sameLocalUser == null || sameLocalUser.IsLocalUser) && (user.Name.ToLower() != "admin@vendor.example" && user.Name.ToLower() != GeneralVariables.DefaultRemoteAdmin && sameUser == null))
            {
                #region PasswordCheck
                if (userDto.Role == UserRole.Administrator)
                {
                    // Administrators get the full page and write masks. Other roles take only the
                    // two masks back from RemoteAdminPermissionsFromUser's result.
                    user.SumOfPageId = PageId.Full;
                    user.WritePermissionId = PageId.Full;
                }
                else
                {
                    var tempUser = RemoveAdminPermissionsFromUser(user);
                    user.SumOfPageId = tempUser.SumOfPageId;
                    user.WritePermissionId = tempUser.WritePermissionId;
                }
                // Whatever the mapper copied into Password is discarded, so only a hash set below
                // is stored.
                user.Password = null;
                user.Role = userDto.Role;
                var generatedPassword = GenerateSecurePassword(12);
                int userCount = await _context.Users.CountAsync(); // normalde UserCount demek normalde lokalde 1 user var
                // The count is taken before the new user is added, so 1 means one existing
                // account. In that case, or for a Partner, the submitted password is hashed.
                // Otherwise a generated 12-character password is hashed and never returned, and
                // the new user must go through the reset link.
                if (userCount == 1 || user.Role == UserRole.Partner)
                {
                    user.Password = PasswordHasher.HashPassword(userDto.Password);
                    user.LastPasswordChange = DateTime.UtcNow;
                }
                else
                {
                    user.Password = PasswordHasher.HashPassword(generatedPassword);
                    user.LastPasswordChange = DateTime.UtcNow;
                }
                #endregion
                user.IsVisible = true;
                user.WidgetType = GeneralVariables.DefaultWidget;
                user.IsActive = true;
                user.ThemeMode = userDto.ThemeMode;
                user.IsSingleSession = userDto.IsSingleSession;
                user.Is2FAEnabled = userDto.Is2FAEnabled;
                user.ExpireTime = userDto.ExpireTime;
                user.DistinguishedName = userDto.DistinguishedName;
                user.LdapServerId = userDto.LdapServerId;
                
                _context.Users.Add(user);
                // The user is saved before any link rows are built, because they use user.Id.
                await _context.SaveChangesAsync();

                //LOGIC FOR PERMITTEDUSERS 
                if (currentUser.Role == UserRole.Partner)
                {
                    // A Partner caller is recorded as permitted to see the user it creates.
                    var permittedUser = new PermittedUsers
                    {
                        Id = Guid.NewGuid(),
                        UserId = currentUser.Id,
                        PermittedUserId = user.Id
                    };
                    _context.PermittedUsers.Add(permittedUser);
                    await _context.SaveChangesAsync();
                    if (userDto.PermittedGroupIds.Any())
                    {
                        // Only the first group id is used for inheritance. For ids [g1, g2], only
                        // g1's owner's partner settings are copied.
                        var first = userDto.PermittedGroupIds.FirstOrDefault();
                        var parentGroup = await _context.Groups.FirstOrDefaultAsync(x => x.Id == first);
                        if (parentGroup != null)
                        {
                            var inheritPartnerProperties = await _context.SettingsForPartnerUser.FirstOrDefaultAsync(x => x.UserId == parentGroup.UserId);
                            if (inheritPartnerProperties != null)
                            {
                                var newSettingsForPartnerUser = new SettingsForPartnerUser();
                                newSettingsForPartnerUser.UserId = user.Id;
                                newSettingsForPartnerUser.Value = inheritPartnerProperties.Value;
                                var settings = JsonConvert.DeserializeObject<SettingTypeForPartner>(newSettingsForPartnerUser.Value);
                                if (settings != null)
                                {
                                    // The copied settings keep everything except
                                    // ClientUninstallPassword, which is blanked before the value
                                    // is re-serialized.
                                    settings.ClientUninstallPassword = string.Empty;
                                    newSettingsForPartnerUser.Value = JsonConvert.SerializeObject(settings);
                                    await _context.SaveChangesAsync();

                                }
                                _context.SettingsForPartnerUser.Add(newSettingsForPartnerUser);
                                await _context.SaveChangesAsync();
                            }
                        }
                    }
                }            

                // Every user who holds permission over the caller also gains permission over the
                // new user, with one row and one save per entry.
                var permissionList = _context.PermittedUsers.Where(x => x.PermittedUserId == currentUser.Id).Select(x => x.UserId).ToList();
                if (permissionList != null)
                {
                    foreach (var item in permissionList)
                    {
                        var newPermittedUser = new PermittedUsers
                        {
                            Id = Guid.NewGuid(),
                            UserId = item,
                            PermittedUserId = user.Id
                        };
                        _context.PermittedUsers.Add(newPermittedUser);
                        await _context.SaveChangesAsync();
                    }
                }
                // Only ids that match an existing group produce a PermittedGroup row. The query
                // runs when AddRange enumerates it.
                var permittedGroups = _context.Groups
                    .Where(x => userDto.PermittedGroupIds.Any(g => g == x.Id))
                    .Select(x => new PermittedGroup(user.Id, currentUser.Id, x.Id));
                _context.PermittedGroups.AddRange(permittedGroups);
               
                await _context.SaveChangesAsync();

                // The token is tied to the new user's Id, and Request.Scheme makes Url.Action
                // return an absolute URL.
                var tokenForResetPassword = await _tokenHelper.GenerateResetTokenAsync(user.Id);
                var resetPasswordUrl = Url.Action("ResetPassword", "Users", new { userId = user.Id, token = tokenForResetPassword }, Request.Scheme);


                #region Create Audit Log
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                // A successful creation is logged at Information level, with the new user's name
                // as the details.
                auditLog.Details = user.Name;
                await _context.CreateAuditLogAsync(auditLog, currentUser);

                if (userDto.LoginUserRestrictionDto != null)
                {
                    // The login restriction is stored as JSON on the already saved user, in a
                    // separate save after the audit entry.
                    user.LoginUserRestriction = JsonConvert.SerializeObject(userDto.LoginUserRestrictionDto);
                    await _context.SaveChangesAsync();                    
                }
                #endregion
                return Ok(new { Token = resetPasswordUrl });
            }
            else
            {
                // Reserved names and names already held are rejected here.
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return BadRequest("UserAlreadyExists");
            }
                     
        }
    }
}
