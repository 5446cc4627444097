/*
 * Handles user permission endpoints. They report the signed-in user's page permissions and UI
 * preferences, flip login and device-registration flags on other users, import and delete LDAP
 * users, reset forgotten passwords by checking a license key, and list users for notification
 * settings. Most actions find the caller with FindAuthenticatedUserAsync against the shared
 * _context. They create an AuditLog first, set its severity for each outcome, and write it with
 * CreateAuditLogAsync before returning. Entities are read and changed through EF Core, and
 * responses are anonymous objects or DTOs mapped through _mapper.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Hubs;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Controllers;

public partial class UsersController : Controller
{
    /// <summary>
    /// Anonymous callers can reach this action, and any caller not authenticated gets 0 instead of
    /// a 401, so the client can read 0 as having no permissions.
    /// </summary>
    [AllowAnonymous]
    [HttpGet("getPermission")]
    public async Task<IActionResult> GetPermission()
    {
        if (User.Identity == null || !User.Identity.IsAuthenticated)
        {
            return Ok(0);
        }

        var userName = User.Identity.Name;

        if (string.IsNullOrEmpty(userName))
        {
            userName = User.Claims.FirstOrDefault(x => x.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;
        }

        var currentUser = await this.FindAuthenticatedUserAsync(_context);

        if (currentUser == null)
        {
            return Ok(0);
        }
        
        // At least one token with ExpireTime later than UtcNow must exist for the user. A user
        // resolved from claims whose tokens have all expired gets 401 instead of 0.
        var token = await _context.UserTokens.FirstOrDefaultAsync(x => x.UserId == currentUser.Id && x.ExpireTime > DateTime.UtcNow);

        if (token == null)
        {
            return Unauthorized();
        }
        
        // The blocked list is matched against the exact string returned for the remote address.
        var ipBanned = _context.BlockedIpAddresses.Any(y => y.IpAddress == this.GetRemoteIPAddress());
        
        if (ipBanned)
        {
            return BadRequest("Banned");
        }
        
        // The IP restriction applies only when a setting row holds exactly "true". A user with a
        // null or empty PermittedIpAddresses is not restricted. The whole stored string goes to
        // IPHelper as one list element, so any splitting into several addresses happens there.
        var checkIpBasedAuthSetting = _context.Settings.Any(x => x.Key == "IpBasedAuthEnabled" && x.Value == "true");
        if (checkIpBasedAuthSetting && currentUser.PermittedIpAddresses != null && currentUser.PermittedIpAddresses != string.Empty &&
            !IPHelper.IsIpAddressPermitted(new List<string> { currentUser.PermittedIpAddresses }, this.GetRemoteIPAddress()))
        {
            return BadRequest("NoAccessDenied");
        }
        
        // System-role users are always raised to Full read and write permissions. The stored row
        // is updated, and currentUser is set too, because the response below reads its values.
        if (currentUser.Role == UserRole.System && currentUser.SumOfPageId != PageId.Full)
        {
            var user = _context.Users.FirstOrDefault(x => x.Id == currentUser.Id);
            if (user != null)
            {
                user.SumOfPageId = PageId.Full;
                user.WritePermissionId = PageId.Full;
            }
            await _context.SaveChangesAsync();
            currentUser.SumOfPageId = PageId.Full;
            currentUser.WritePermissionId = PageId.Full;
        }
        
        UserColumnInfoDto? userColumnInfoDto = null;
        
        // Column preferences are optional, and when no row exists the response sends an empty
        // DevicesColumn.
        var column = await _context.UserColumnInfos.FirstOrDefaultAsync(x => x.UserId == currentUser.Id);
        if (column is not null)
        {
            userColumnInfoDto = _mapper.Map<UserColumnInfoDto>(column);
        }

        // LoginUserPermission carries SumOfPageId under a different name, and the client reads it
        // by that name.
        return Ok(new
        {
            currentUser.FavoritePageId,
            LoginUserPermission = currentUser.SumOfPageId,
            currentUser.Name,
            currentUser.WritePermissionId,
            currentUser.DefaultPagination,
            DevicesColumn = userColumnInfoDto?.DevicesColumn ?? string.Empty,
            currentUser.ThemeMode
        });
    }
    
    [HttpGet("favoritePages")]
    public async Task<IActionResult> FavoritePages()
    {
        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        // CheckUser runs before FavoritePageId is read, so what happens with a null user is
        // decided inside that helper.
        UserHelper.CheckUser(_context, currentUser);
        return Ok(currentUser.FavoritePageId);
    }

    [HttpPut("toggleUserPermission/{userId}/{permissionType}")]
    public async Task<IActionResult> SetLoginPermission(Guid userId, UserPermissionType permissionType)
    {
        // The audit entry is created before any lookup so every exit path below can set its
        // severity and record it.
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Update,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.User
        };
        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUser(_context, currentUser, auditLog);

        // Only visible users can be changed, and a hidden user gets the same 404 as a missing one.
        var user = await _context.Users.FirstOrDefaultAsync(x => x.Id == userId && x.IsVisible);
        if (user == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return NotFound();
        }
        switch (permissionType)
        {
            case UserPermissionType.LoginEnable:
            {
                // This is a reference comparison, so it blocks a self-change only when both
                // lookups return the same entity instance.
                if (user == currentUser)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                    await _context.CreateAuditLogAsync(auditLog, currentUser);
                    return BadRequest("CannotChangeLoginEnable");
                }
                // Each call flips the flag, so two calls in a row restore the original value.
                user.IsLoginEnable = !user.IsLoginEnable;
                break;
            }
            case UserPermissionType.RegisterDevice:
            {
                if (user == currentUser)
                {
                    return BadRequest();
                }
                user.IsRegisterDeviceEnable = !user.IsRegisterDeviceEnable;
                break;
            }
            default:
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return BadRequest();
        }
        await _context.SaveChangesAsync();
        // The change is saved first, and then the target user's sessions are ended through the hub
        // so the new flag takes effect on their next request.
        await SessionHelper.TerminateUserSessionsAsync(user.Id, _hub);
        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        auditLog.Details = user.Name;
        await _context.CreateAuditLogAsync(auditLog, currentUser);
        return Ok();
    }
    
    [HttpPut("LoadLdapUser")]
    public async Task<IActionResult> Put([FromBody] LdapUserDto ldapUser)
    {
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Create,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.Ldap
        };
        var user = await this.FindAuthenticatedUserAsync(_context);
        // Validation failures are passed to _inputControlHelper, which builds the response and
        // handles any logging.
        if (!ModelState.IsValid)
        {
            return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
        }
        // The caller needs permission for the Users page, with PageId.Undefined as the second page
        // argument.
        UserHelper.CheckUserPermission(_context, user, PageId.Users, PageId.Undefined, auditLog);
        // The helper's result maps to HTTP as follows: NotFound gives 404, NoContent gives 204,
        // FoundUsers gives 200 with status true, and NoNewUsers gives 200 with status false and a
        // message key. Any other value gives 400 and a warning entry.
        var actionResult = await LdapHelper.Load(_context, user, ldapUser);
        switch (actionResult)
        {
            case LdapHelperActionResult.NotFound:
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            case LdapHelperActionResult.NoContent:
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NoContent();
            case LdapHelperActionResult.FoundUsers:
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                auditLog.Details = ldapUser.DistinguishedName;
                await _context.CreateAuditLogAsync(auditLog, user);
                return Ok(new
                {
                    status = true
                });
            }
            case LdapHelperActionResult.NoNewUsers:
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                auditLog.Details = ldapUser.DistinguishedName;
                await _context.CreateAuditLogAsync(auditLog, user);
                return Ok(new
                {
                    status = false,
                    massage="NoNewUsers"
                });
            }
            default:
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest();
        }
    }

    [HttpPut("deleteLdapUsers")]
    public async Task<IActionResult> DeleteLdapUsers([FromBody] LdapUserDto ldapUserDto)
    {
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Delete,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.Ldap
        };
        var user = await this.FindAuthenticatedUserAsync(_context);
        if (!ModelState.IsValid)
        {
            return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
        }
        UserHelper.CheckUserPermission(_context, user, PageId.Users, PageId.Undefined, auditLog);
        // A true result is logged with the distinguished name and answered with 200. A false
        // result is logged as a warning and answered with 400.
        var areUsersDeleted = await LdapHelper.DeleteUsersEndsWithDistinguishedName(_context, ldapUserDto.DistinguishedName);
        if (areUsersDeleted)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = ldapUserDto.DistinguishedName;
            await _context.CreateAuditLogAsync(auditLog, user);
            return Ok();
        }
        auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
        await _context.CreateAuditLogAsync(auditLog, user);
        return BadRequest();
    }
    
    /// <summary>
    /// The reset runs anonymously in two calls. With IsInfoCorrect false, a matching user name and
    /// license key only return NewPassword so the client can ask for one. With IsInfoCorrect true,
    /// the password is actually replaced.
    /// </summary>
    [AllowAnonymous]
    [HttpPost("ForgotPassword")]
    public async Task<IActionResult> ForgotPassword([FromBody] ForgotPassword forgotPassword)
    {
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Update,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.ForgotPassword
        };
        if (!ModelState.IsValid)
        {
            return await _inputControlHelper.HandleAsync(ModelState, auditLog);
        }
        if (forgotPassword == null || string.IsNullOrEmpty(forgotPassword.UserName) || string.IsNullOrEmpty(forgotPassword.LicenseKey))
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            // No user is passed to CreateAuditLogAsync anywhere in this action, since the caller
            // is not signed in.
            await _context.CreateAuditLogAsync(auditLog);
            return Ok(ForgotPasswordResult.Failed);
        }
        // The supplied name is trimmed and lowercased before an exact match, so " Admin " finds a
        // stored "admin". A stored name that contains capitals would never match.
        var user = await _context.Users.FirstOrDefaultAsync(x => x.Name == forgotPassword.UserName.Trim().ToLowerInvariant());
        if (user != null)
        {
            var licenseKey = forgotPassword.LicenseKey.Trim();
            // The license key must belong to a license that this same user created, and a key
            // created by another account fails.
            var license = await _context.Licenses.FirstOrDefaultAsync(x => x.LicenseKey == licenseKey && x.CreatedByUserId == user.Id);
            if (license != null)
            {
                if (forgotPassword.IsInfoCorrect)
                {
                    if (string.IsNullOrEmpty(forgotPassword.NewPassword))
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                        await _context.CreateAuditLogAsync(auditLog);
                        return Ok(ForgotPasswordResult.Failed);
                    }
                    user.ModificationTime = DateTime.UtcNow;
                    var hashedNewPassword = PasswordHasher.HashPassword(forgotPassword.NewPassword);
                    var userTokens = _context.UserTokens.Where(x => x.UserId == user.Id && x.ExpireTime > DateTime.UtcNow);
                    // Setting ExpireTime to now on every active token ends existing logins,
                    // because GetPermission accepts only tokens whose ExpireTime is still ahead of
                    // UtcNow.
                    await userTokens.ForEachAsync(x => x.ExpireTime = DateTime.UtcNow);
                    // Only the hash is stored. The token expiries and the new password are saved
                    // together in the single SaveChangesAsync below.
                    user.Password = hashedNewPassword;
                    await _context.SaveChangesAsync();
                    auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                    auditLog.Details = user.Name;
                    await _context.CreateAuditLogAsync(auditLog);
                    return Ok(ForgotPasswordResult.Success);
                }
                return Ok(ForgotPasswordResult.NewPassword);
            }
        }

        // An unknown user name and a wrong license key both reach this same warning and Failed
        // result, so the response does not show which check failed.
        auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
        await _context.CreateAuditLogAsync(auditLog);
        
        return Ok(ForgotPasswordResult.Failed);
    }
    
    [HttpGet("currentUser")]
    public async Task<IActionResult> CurrentUser()
    {
        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUser(_context, currentUser);
        
        bool isadmin = false;
        var isPartnerUser = false;
        
        // CheckUserAdmin returns a message and a flag. Any non-empty message counts as not admin,
        // whatever the flag says.
        var checkAdmin = await UserHelper.CheckUserAdmin(_context,currentUser.Id);
        if (!string.IsNullOrEmpty(checkAdmin.Message))
        {
            isadmin = false;
        }
        else
        {
            isadmin = checkAdmin.IsAdmin;
        }
        
        // isPartnerUser depends on the role of the user who created the caller, not on the
        // caller's own role.
        var invitedUser = await _context.Users.FirstOrDefaultAsync(x => x.Id == currentUser.CreatedByUserId);
        if (invitedUser != null && invitedUser.Role == UserRole.Partner)
        {
            isPartnerUser = true;
        }
        
        return Ok(new
        {
            currentUser.Id,
            isadmin,
            currentUser.Role,
            isPartnerUser,
            currentUser.ThemeMode
        });
    }
    
    [HttpGet("usersForNotificationPermissions")]
    public async Task<IActionResult> GetUsersForNotificationPermissions()
    {
        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUser(_context, currentUser);

        var rawFilter = Request.Query["filter"];
        
        var user = await this.FindAuthenticatedUserAsync(_context);

        IQueryable<NotificationForUserDto> query;
        // Hidden users are listed only for the account named GeneralVariables.DefaultRemoteAdmin.
        // Every other caller, and a null lookup, gets visible users only.
        if (user == null || user.Name != GeneralVariables.DefaultRemoteAdmin)
        {
            query = _context.Users.Where(x => x.IsVisible)
                .ProjectTo<NotificationForUserDto>(_mapper.ConfigurationProvider);
        }
        else
        {
            query = _context.Users
                .ProjectTo<NotificationForUserDto>(_mapper.ConfigurationProvider);
        }
        
        // The total is counted before DataTableQuery runs, so it reflects the whole projected set.
        // The identity projection x => x passes the DTOs through unchanged.
        var totalCount = await query.CountAsync();
        
        var queryResult = await DataTableQuery.ExecuteAsync<NotificationForUserDto, NotificationForUserDto>(this, query, x => x, totalCount);
        return Ok(queryResult);
    }
}
