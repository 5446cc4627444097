/*
 * Handles user-account requests over HTTP. It covers password renewal checked against a policy
 * stored as JSON in the settings table, first-time registration of the administrator account
 * (which also rewrites appsettings.json and may activate a stored certificate), per-user dashboard
 * widget flags filtered by page permissions, soft deletion of users, and anonymous checks of
 * registration state and the local IP. Most actions build an AuditLog holding the caller's IP and
 * write it through the context when they reject a request or finish. RegisterForFirstTime and
 * IsRegistrationCompleted share one rule: registration counts as complete once any user other than
 * GeneralVariables.DefaultRemoteAdmin exists. ChangeAppSettings reads, maps and overwrites the
 * settings file next to the entry assembly, and the host is then told to reload it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using AutoMapper;
using Valvarel.RemoteAdministrator.Authentication;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Common.Helpers;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Security;
using Valvarel.RemoteAdministrator.Workflow;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Controllers;

public partial class UsersController : Controller
{
    [AllowAnonymous]
    [Authorize]
    [HttpPost("renewPassword/{id}")]
    public async Task<IActionResult> RenewPassword(Guid id, [FromBody] RenewPasswordModel model)
    {
        // At this point the audit entry holds only the caller's IP; it is used only when model
        // validation fails.
        var auditLog = new AuditLog
        {
            HostAddress = this.GetRemoteIpAddressInt()
        };

        if (!ModelState.IsValid)
        {
            // An invalid model is handed to _inputControlHelper together with the audit entry, and
            // its result becomes the response.
            return await _inputControlHelper.HandleAsync(ModelState, auditLog);
        }


        // The account is looked up by the route id.
        var user = await _context.Users.FirstOrDefaultAsync(x => x.Id == id);
        if (user is null)
        {
            return NotFound("User not found.");
        }

        // Every rejection message below is Turkish when Culture is exactly "tr" and English for
        // any other value, including null.
        var culture = user.Culture;

        var passwordHasher = new Microsoft.AspNetCore.Identity.PasswordHasher<User>();
        // This uses the ASP.NET Core Identity hasher, and only Failed rejects the request, so a
        // SuccessRehashNeeded result still passes.
        var result = passwordHasher.VerifyHashedPassword(user, user.Password, model.OldPassword);
        if (result == Microsoft.AspNetCore.Identity.PasswordVerificationResult.Failed)
        {
            return BadRequest(culture == "tr" ? "Eski şifreniz yanlış." : "Old password is incorrect.");
        }

        // The checks run in a fixed order, and the first one that fails decides the response.
        if (model.NewPassword != model.ConfirmPassword)
        {
            return BadRequest(culture == "tr" ? "Yeni şifre ve onay şifresi uyuşmuyor." : "New password and confirm password do not match.");
        }

        if (model.OldPassword == model.NewPassword)
        {
            return BadRequest(culture == "tr" ? "Yeni şifre, eski şifre ile aynı olamaz." : "New password cannot be the same as the old password.");
        }

        //şifre ile kullanıcı adı aynı olamaz
        if (model.NewPassword.Contains(user.Name, StringComparison.OrdinalIgnoreCase))
        {
            // Reached when the user name appears anywhere in the new password, ignoring case; for
            // example, name "admin" rejects "MyAdmin!23".
            return BadRequest(culture == "tr" ? "Şifre kullanıcı adını içeremez." : "Password cannot contain the username.");
        }

        // Without a settings row keyed "PasswordPolicySettings", every password change is refused.
        var setting = _context.Settings.FirstOrDefault(x => x.Key == "PasswordPolicySettings");
        if (setting == null)
        {
            return BadRequest(culture == "tr" ? "Şifre politikası yapılandırılmamış." : "Password policy not configured.");
        }

        var policy = JsonConvert.DeserializeObject<PasswordPolicyDto>(setting.Value);
        // ValidatePassword returns an empty string when the password passes and the first
        // localized failure message otherwise.
        var policyError = ValidatePassword(model.NewPassword, policy, culture);
        if (!string.IsNullOrEmpty(policyError))
        {
            return BadRequest(policyError);
        }

        // The new hash comes from the project's static PasswordHasher, not the Identity hasher
        // used to verify the old password. LastPasswordChange is stored in UTC.
        user.Password = PasswordHasher.HashPassword(model.NewPassword);
        user.LastPasswordChange = DateTime.UtcNow;
        _context.Users.Update(user);
        await _context.SaveChangesAsync();

        return Ok(true);
    }

    /// <summary>
    /// Rewrites appsettings.json in the entry assembly's directory. It sets the audience, the agent
    /// URL list and a merged URL list, in that order.
    /// </summary>
    internal static void ChangeAppSettings(string audience, string agentUrl, List<string> urls, IMapper mapper)
    {
        var executable = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
        var filePath = Path.Combine(executable, "appsettings.json");
        AppSettingsObjects appSettingsObject;
        using (var r = new StreamReader(filePath))
        {
            var json = r.ReadToEnd();
            // The raw JSON is parsed to a dynamic object and mapped by AutoMapper into the typed
            // AppSettingsObjects.
            dynamic jsonObj = JsonConvert.DeserializeObject(json);
            appSettingsObject = mapper.Map<AppSettingsObjects>(jsonObj);
        }

        appSettingsObject.Valvarel.UserAuthentication.Audience = audience;

        // A new list replaces AgentUrls when it is null or when agentUrl is non-empty, so with a
        // non-empty agentUrl the list ends up as exactly [agentUrl].
        if (appSettingsObject.Valvarel.AgentUrls == null || !String.IsNullOrEmpty(agentUrl))
        {
            appSettingsObject.Valvarel.AgentUrls = new List<string>();
        }

        appSettingsObject.Valvarel.AgentUrls.Add(agentUrl);

        var localUrls = appSettingsObject.Valvarel.Urls;
        // Incoming URLs are appended only when no existing entry is equal by ordinal string
        // comparison; for example, existing ["a"] plus ["a","b"] gives ["a","b"]. Urls must
        // already be non-null in the file.
        foreach (var url in urls)
        {
            if (localUrls.All(x => x != url))
            {
                localUrls.Add(url);
            }

        }

        appSettingsObject.Valvarel.Urls = localUrls;

        // Passing false to StreamWriter truncates the file. Only the members of the typed object
        // are serialized, so the written file contains just what AppSettingsObjects maps.
        using (var w = new StreamWriter(filePath, false))
        {
            var json = JsonConvert.SerializeObject(appSettingsObject);
            w.Write(json);
        }
    }

    /// <summary>
    /// Administrators receive their stored widget flags unchanged. Other users receive the flags
    /// with the widgets for their missing pages cleared.
    /// </summary>
    [HttpGet("widgetStatus")]
    public async Task<IActionResult> GetWidgetStatus()
    {
        var currentUser = await this.FindAuthenticatedUserAsync(_context);

        UserHelper.CheckUser(_context, currentUser);

        // A non-empty Message from CheckUserAdmin ends the request with 400 before any flags are
        // read.
        var check = await UserHelper.CheckUserAdmin(_context, currentUser.Id);
        if (!string.IsNullOrEmpty(check.Message))
        {
            return BadRequest(check.Message);
        }

        if (!check.IsAdmin)
        {
            // Bits are cleared with &= ~flag. Client widgets are always removed for non-admins,
            // whatever their pages. These changes are not saved in this method.
            currentUser.WidgetType &= ~WidgetType.ClientV2;
            currentUser.WidgetType &= ~WidgetType.Client;

            // The Investigation widget needs the Threats page.
            if (!currentUser.SumOfPageId.HasAny(PageId.Threats))
            {
                currentUser.WidgetType &= ~WidgetType.Investigation;
            }

            // İkinci olarak, sunucu Server yetkisi kontrol ediliyor.
            // Eğer kullanıcı yetkisi ile örtüşmüyorsa, mevcut widget ayarlarından çıkarılıyor.
            if (!currentUser.SumOfPageId.HasAny(PageId.ValvarelServers))
            {
                // Server, certificate and license widgets need the servers page.
                currentUser.WidgetType &= ~WidgetType.Server;
                currentUser.WidgetType &= ~WidgetType.DefinedCertificate;
                currentUser.WidgetType &= ~WidgetType.DefinedLicenses;
            }

            if (!currentUser.SumOfPageId.HasAny(PageId.Devices))
            {
                // Group, connectivity and per-app license widgets need the Devices page.
                currentUser.WidgetType &= ~WidgetType.Groups;
                currentUser.WidgetType &= ~WidgetType.Connectivity;
                currentUser.WidgetType &= ~WidgetType.DefinedLicensesPerApps;
            }
        }


        return Ok(currentUser.WidgetType);
    }

    [HttpPut("{widgetValue}/widgetStatus")]
    public async Task<IActionResult> UpdateWidgets(WidgetType widgetValue)
    {
        User currentUser = await this.FindAuthenticatedUserAsync(_context);

        UserHelper.CheckUser(_context, currentUser);

        // The route value replaces the whole flag set without masking; filtering by permission
        // happens only when GetWidgetStatus reads the flags.
        currentUser!.WidgetType = widgetValue;

        await _context.SaveChangesAsync();

        return Ok();
    }

    [AllowAnonymous]
    [HttpPost("registerForFirstTime")]
    public async Task<IActionResult> RegisterForFirstTime([FromBody] RegisterForTheFirstTimeDto registerForTheFirstTimeDto)
    {
        // One audit entry records the outcome: Warning for a rejected request, Information on
        // success.
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Modify,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.Register
        };

        if (!ModelState.IsValid)
        {
            return await _inputControlHelper.HandleAsync(ModelState, auditLog);
        }

        // This is the same test IsRegistrationCompleted exposes: once any user other than the
        // default remote admin exists, further calls are rejected.
        bool isRegistrationCompleted = await _context.Users.AnyAsync(x => x.Name != GeneralVariables.DefaultRemoteAdmin);
        if (isRegistrationCompleted)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog);
            return BadRequest();
        }

        if (string.IsNullOrWhiteSpace(registerForTheFirstTimeDto.Name))
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog);
            return BadRequest("notvalidname");
        }

        // The first account gets the Administrator role, full page and write permissions, the Id
        // supplied by the client, and Culture "tr" when none is given.
        var user = new User
        {
            Id = registerForTheFirstTimeDto.Id,
            Name = registerForTheFirstTimeDto.Name,
            FullName = registerForTheFirstTimeDto.FullName,
            Description = registerForTheFirstTimeDto.Description,
            Email = registerForTheFirstTimeDto.Email,
            TimezoneOffset = registerForTheFirstTimeDto.TimezoneOffset,
            Culture = string.IsNullOrEmpty(registerForTheFirstTimeDto.Culture) ? "tr" : registerForTheFirstTimeDto.Culture,
            Password = PasswordHasher.HashPassword(registerForTheFirstTimeDto.Password),
            SumOfPageId = PageId.Full,
            PhoneNumber = registerForTheFirstTimeDto.PhoneNumber,
            Role = UserRole.Administrator,
            WidgetType = GeneralVariables.DefaultWidget,
            IsVisible = true,
            IsLoginEnable = true,
            IsSingleSession = false,
            IsVerified = false,
            Is2FAEnabled = false,
            IsDeleted = false,
            WritePermissionId = PageId.Full,
            ThemeMode = ThemeMode.Dark,
            LastPasswordChange = DateTime.UtcNow,
            ExpireTime = ExpiredTimeFlag.OneDay
        };
        _context.Users.Add(user);
        await _context.SaveChangesAsync();

        var audience = string.IsNullOrEmpty(registerForTheFirstTimeDto.Audience) ? "http://" + IPHelper.GetLocalIpAddress() + ":7501" : registerForTheFirstTimeDto.Audience;
        if (!audience.StartsWith("http"))
        {
            audience = "http://" + audience;
        }


        // The agent URL follows the same rule with port 7500.
        var agentUrl = string.IsNullOrEmpty(registerForTheFirstTimeDto.AgentUrl) ? "http://" + IPHelper.GetLocalIpAddress() + ":7500" : registerForTheFirstTimeDto.AgentUrl;
        if (!agentUrl.StartsWith("http"))
        {
            agentUrl = "http://" + agentUrl;
        }
        if (!string.IsNullOrEmpty(registerForTheFirstTimeDto.Urls))
        {
            // Split on commas without trimming, so "a, b" yields "a" and " b" as separate URLs.
            var urls = new List<string>(registerForTheFirstTimeDto.Urls.Split(','));
            ChangeAppSettings(audience, agentUrl, urls, _mapper);
        }
        else
        {
            ChangeAppSettings(audience, agentUrl, new List<string>(), _mapper);
        }


        // Only an update server whose description is exactly "Default Local Server" has its host
        // set to the agent URL.
        var server = await _context.ValvarelServers.FirstOrDefaultAsync(x => x.Type == ValvarelServerType.UpdateServer && x.Description == "Default Local Server");
        if (server is not null)
        {
            server.Host = agentUrl;
            await _context.SaveChangesAsync();
        }

        // Runs after the file is rewritten, so the host reloads the new audience and URLs.
        ValvarelWebHost.RefreshAppSettings();

        // Only the first certificate row is considered. If one exists, it is activated, written
        // into the app settings, and a service restart is scheduled three seconds later.
        var certificate = await _context.Certificates.FirstOrDefaultAsync();

        bool isCertificateEnable = false;
        if (certificate is not null)
        {
            isCertificateEnable = true;

            certificate.IsActive = true;
            CertificatesHelper.UpdateAppSettings(_context, true, string.Empty, certificate);

            await _context.SaveChangesAsync();

            WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(3), () => ValvarelServiceHelper.RestartService(), true);
        }

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        auditLog.Details = user.Name;
        await _context.CreateAuditLogAsync(auditLog);

        // The response tells the client whether a certificate was enabled, so it can expect the
        // restart.
        return Ok(new ValueObject<bool>(isCertificateEnable));
    }

    /// <summary>
    /// Checks length, uppercase, lowercase, digit and special character, in that order. Only the
    /// checks the policy enables apply, except length, which always does. For example, with
    /// MinLength 8, "Abc1!" fails on length alone.
    /// </summary>
    private string ValidatePassword(string password, PasswordPolicyDto policy, string culture)
    {
        var result = "";

        if (password.Length < policy.MinLength)
        {
            return culture == "tr" ? $"Şifre en az {policy.MinLength} karakter uzunluğunda olmalıdır." : $"Password must be at least {policy.MinLength} characters long.";
        }

        if (policy.RequireUpperCase && !password.Any(char.IsUpper))
        {
            return culture == "tr" ? "Şifre en az bir büyük harf içermelidir." : "Password must contain at least one uppercase letter.";
        }

        if (policy.RequireLowerCase && !password.Any(char.IsLower))
        {
            return culture == "tr" ? "Şifre en az bir küçük harf içermelidir." : "Password must contain at least one lowercase letter.";
        }

        if (policy.RequireNumber && !password.Any(char.IsDigit))
        {
            return culture == "tr" ? "Şifre en az bir rakam içermelidir." : "Password must contain at least one number.";
        }

        // Special characters are limited to this ASCII punctuation set, so "Abcdefg1" fails here
        // when RequireSpecialChar is on.
        if (policy.RequireSpecialChar && !password.Any(ch => "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~".Contains(ch)))
        {
            return culture == "tr" ? "Şifre en az bir özel karakter içermelidir." : "Password must contain at least one special character.";
        }

        return result;
    }

    [HttpDelete("{id}/{sumOfPageId}")]
    public async Task<IActionResult> Delete(Guid id, PageId sumOfPageId)
    {
        // Every exit records this Delete entry against the current user, except a failed save.
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Delete,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.User
        };

        var currentUser = await this.FindAuthenticatedUserAsync(_context);

        UserHelper.CheckUserPermission(_context, currentUser, PageId.Users, PageId.Undefined, auditLog);

        if (currentUser.Role != UserRole.Administrator && currentUser.Role != UserRole.System)
        {
            UserHelper.CheckUser(_context, null, auditLog);
        }

        // The user's devices and permitted groups are loaded along with the user.
        var user = await _context.Users.Include(x => x.Devices).Include(x => x.PermittedGroups).FirstOrDefaultAsync(x => x.Id == id);

        if (user is null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return NotFound("userNotFound");
        }

        // A System user may delete only accounts they are permitted over or created themselves;
        // anyone else goes through the same CheckUser call as other non-administrator roles.
        if (currentUser.Role == UserRole.System)
        {
            var allowedCreatorIds = _context.PermittedUsers
                    .Where(x => x.UserId == currentUser.Id)
                    .Select(x => x.PermittedUserId)
                    .ToList();

            if (!allowedCreatorIds.Contains(id) &&
                user.CreatedByUserId != currentUser.Id)
            {
                UserHelper.CheckUser(_context, null, auditLog);
            }
        }

        if (user.Devices.Any())
        {
            user.Devices.Select(x => x.UserId == null);
        }

        // Deleting your own account is refused before any related data is touched.
        if (user.Id == currentUser.Id)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return BadRequest("userCannotDelete");
        }

        // Related data is removed according to sumOfPageId before the user is flagged, and both
        // are committed in the one save below.
        await UserHelper.DeleteWhatTheyCreatedWithTheUserAndModifed(_context, user, id, sumOfPageId, this);

        // A soft delete: the row stays and is marked deleted, with a modification time and the
        // deleting user.
        user.IsDeleted = true;
        user.ModificationTime = DateTime.UtcNow;
        user.ModifedByUserId = currentUser.Id;

        try
        {
            await _context.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // A failed save returns the exception message in Turkish and writes no audit entry.
            return BadRequest(weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(ex, weltaRel.ExceptionHandler.Models.Language.Turkish));
        }

        var deletedPageList = "";

        List<string> auditLogList = UserHelper.CheckSumOfPageIdValues(user, sumOfPageId);

        var userRole = await UserHelper.CheckUserAdmin(_context, user.Id);

        // A full delete that matches the user's role is summarized as "all", or as "tüm" unless
        // the deleted user's culture is "en".
        if ((sumOfPageId == PageId.DeleteAdminFull && userRole.IsAdmin) ||
            (sumOfPageId == PageId.DeleteUserFull && !userRole.IsAdmin))
        {
            deletedPageList = (user.Culture == "en" ? "all" : "tüm");
        }
        else
        {
            deletedPageList = string.Join(',', auditLogList);
        }

        // When the list of affected pages is empty, the audit entry is Information with just the
        // name. Otherwise it is Warning with details in the form "name|pages".
        if (auditLogList.Count() == 0)
        {
            auditLog.Details = (user.Name ?? "");
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            await _context.CreateAuditLogAsync(auditLog, currentUser);

            return Ok(true);
        }

        var type = deletedPageList.GetType();

        auditLog.Details = user.Name + "|" + deletedPageList;
        auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
        await _context.CreateAuditLogAsync(auditLog, currentUser);

        return Ok(true);

    }
    // yönetim listesinde ki kullanıcıyı silen kısım

    [AllowAnonymous]
    [HttpGet("isRegistrationCompleted")]
    public async Task<IActionResult> IsRegistrationCompleted()
    {
        // Returns true once any non-default user exists, which RegisterForFirstTime also treats as
        // closed.
        var count = await _context.Users.AnyAsync(x => x.Name != GeneralVariables.DefaultRemoteAdmin);
        return Ok(count);
    }

    [AllowAnonymous]
    [HttpGet("getIpAddress")]
    public async Task<IActionResult> GetIpAddress()
    {
        var result = IPHelper.GetLocalIpAddress();

        // The IP is wrapped in a ValueObject so the client receives an object rather than a bare
        // string.
        return Ok(new ValueObject<string>(result));
    }

}
