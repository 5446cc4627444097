/*
 * Handles sign-in, token refresh, sign-out and a few related checks for the web client, keeping
 * its state in the database context and giving tokens to the browser as HttpOnly cookies.
 * Authorize does blocked-IP and lockout bookkeeping around GetClaimsIdentity, which checks the
 * stored password hash and falls back to an LDAP bind. It then applies the password policy, day
 * and time login restrictions and an optional mailed two-factor code before it issues an access
 * token and a refresh record. RefreshValidation later trades the refresh_id cookie for a new
 * refresh record, and SignOut marks that record used and clears the cookies. Most answers are an
 * encrypted Data payload whose resultCode carries the outcome, while the HTTP status is 200 on
 * most paths.
 */
using Valvarel.RemoteAdministrator.Common.Helpers;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Options;
using Valvarel.RemoteAdministrator.Security;
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Valvarel.RemoteAdministrator.Common.Core;
using Novell.Directory.Ldap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using CookieOptions = Microsoft.AspNetCore.Http.CookieOptions;

namespace Valvarel.RemoteAdministrator.Controllers
{
    /// <summary>
    /// All actions share the "default" rate-limiting policy and the route prefix api/authorization,
    /// and they are hidden from API description tools.
    /// </summary>
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public class AuthorizationController : Controller
    {
        /// <summary>
        /// One context per request. Authorize and GetClaimsIdentity both write through it and call
        /// SaveChangesAsync several times, so later saves also commit anything still pending from
        /// earlier steps.
        /// </summary>
        private readonly ValvarelDbContext _context;
        /// <summary>
        /// The options object comes from IOptions. Authorize and RefreshValidation set its ValidFor
        /// before each token is issued and then read Expiration from it.
        /// </summary>
        private readonly JwtIssuerOptions _jwtOptions;
        private readonly ILogger _logger;
        /// <summary>
        /// Turns an invalid ModelState into the action's result and is given an audit log entry to
        /// record.
        /// </summary>
        private readonly HandleExceededInputControlHelper _inputControlHelper;

        /// <summary>
        /// The options are validated here, so a bad JWT configuration fails when the controller is
        /// created, before any action runs.
        /// </summary>
        public AuthorizationController(ValvarelDbContext context, IOptions<JwtIssuerOptions> jwtOptions, ILoggerFactory loggerFactory, HandleExceededInputControlHelper inputControlHelper)
        {
            _context = context;
            _jwtOptions = jwtOptions.Value;
            AuthenticationHelper.ThrowIfInvalidOptions(_jwtOptions);

            _logger = loggerFactory.CreateLogger<AuthorizationController>();
            _inputControlHelper = inputControlHelper;
        }


        /// <summary>
        /// Anonymous login endpoint. The order of checks is: model state, null body, blocked IP,
        /// credentials, password policy, login restrictions, two-factor mail, and last the token
        /// and cookie issue. Each early return reports its outcome through resultCode: 400 for no
        /// body, 403 for a blocked IP, 422 for refusals and 200 for success or a pending two-factor
        /// step.
        /// </summary>
        [HttpPost]
        [AllowAnonymous]
        public async Task<IActionResult> Authorize([FromBody] AuthorizationRequest user)
        {
            var encryptedData = EncryptionHelper.EncryptResponse("");
            // This entry is used only for invalid input and for the two IP-block paths below.
            // Credential success and failure are audited separately inside GetClaimsIdentity.
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.LoginAttempt,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Login
            };

            if (!ModelState.IsValid)
            {
                var inputControlResult = await _inputControlHelper.HandleAsync(ModelState, auditLog);
                return inputControlResult;
            }

            if (user == null)
                return Ok(new { Data = EncryptionHelper.EncryptResponse(new { resultCode = 400 }) });

            var userIp = this.GetRemoteIPAddress();

            // A blocked address is refused before credentials are checked, so a blocked client
            // learns nothing about whether the password was right.
            var isBlockedIp = _context.BlockedIpAddresses.Any(x => x.IpAddress == userIp);
            if (isBlockedIp)
            {
                return Ok(new { Data = EncryptionHelper.EncryptResponse(new { resultCode = 403 }) });
            }

            // Both settings are optional strings. Later they are compared with "true" without
            // regard to case, so a missing row or any other text leaves that feature off.
            var captchaSetting = await _context.Settings.FirstOrDefaultAsync(x => x.Key == "MaxFailedLoginAttemptsEnableCaptcha");
            var maxFailedLoginSetting = await _context.Settings.FirstOrDefaultAsync(x => x.Key == "MaxFailedLoginAttemptsEnable");

            var isCaptchaEnable = captchaSetting?.Value;
            var isMaxFailedLoginEnable = maxFailedLoginSetting?.Value;
            var isMailConfigured = false;
            // Filled with a result only on two paths: a counted failure (Failed) or a full login
            // (Success). Other refusals, such as a policy or time-window refusal, add no session
            // row.
            var userSession = new UserSession
            {
                UserName = user.UserName,
                HostAddress = this.GetRemoteIpAddressInt()
            };

            // A null result covers every credential failure: unknown or inactive user, login
            // disabled, wrong password, failed LDAP bind, an address not permitted, or an
            // exception.
            var identity = await GetClaimsIdentity(user);
            if (identity == null)
            {
                _logger.LogInformation($"Invalid username ({user.UserName}) or password");

                var savedIpAddress = new List<string>();
                var isPermittedIp = false;
                var permittedUsers = _context.Users.Where(x => !string.IsNullOrEmpty(x.PermittedIpAddresses)).ToList();

                if (permittedUsers.Any())
                {
                    // Permitted lists are stored as semicolon-separated text. Here the lists of
                    // all users are merged into one distinct list of addresses.
                    savedIpAddress = permittedUsers.SelectMany(user => user.PermittedIpAddresses.Split(';')).Distinct().ToList();
                    isPermittedIp = savedIpAddress.Contains(userIp);
                }
                var isPermittedIpOfThisUser = isPermittedIp && permittedUsers.Any(eachUser => eachUser.PermittedIpAddresses.Contains(userIp) && eachUser.Name == user.UserName);

                // A failed attempt from an address on this user's own permitted list returns 422
                // at once. No failed session is recorded for it, so such attempts never count
                // towards the lockouts below.
                if (isPermittedIp && isPermittedIpOfThisUser)
                {
                    return Ok(new { Data = EncryptionHelper.EncryptResponse(new { resultCode = 422 }) });
                }

                // Failures under the default remote admin name are not recorded, so that name
                // never adds to the lockout counts.
                if (user.UserName != RemoteAdministrator.Helpers.GeneralVariables.DefaultRemoteAdmin)
                {
                    userSession.SessionResult = UserSessionResult.Failed;

                    await _context.UserSessions.AddAsync(userSession);
                    // The save happens before the lockout queries below, so the current failure is
                    // already among the sessions they count.
                    await _context.SaveChangesAsync();
                }

                // IP lockout: the newest N sessions from this address in the last minute are read,
                // where N is MaxFailedLoginAttempts or the built-in default. The address is
                // blocked only when exactly N rows come back and all of them failed. With N = 5,
                // the fifth failure within a minute triggers the block.
                if (isMaxFailedLoginEnable?.ToLower() == "true")
                {
                    var maxFailedLoginAttemptsSetting = await _context.Settings.FirstOrDefaultAsync(x => x.Key == "MaxFailedLoginAttempts");
                    // A local address is never auto-blocked by this branch.
                    var isLocalIp = IPHelper.IsLocalIp(userIp);
                    var maxFailedLoginAttempts = maxFailedLoginAttemptsSetting != null ? int.Parse(maxFailedLoginAttemptsSetting.Value) : GeneralVariables.MaxFailedLoginAttemptsRestore;

                    var userSessions = await _context.UserSessions
                        .Where(x => x.HostAddress == this.GetRemoteIpAddressInt() && x.CreationTime > DateTime.UtcNow.AddMinutes(-1))
                        .OrderByDescending(x => x.CreationTime)
                        .Take(maxFailedLoginAttempts)
                        .ToListAsync();

                    var allRecentSessionsFailed = userSessions.All(x => x.SessionResult == UserSessionResult.Failed);

                    if (userSessions.Count() == maxFailedLoginAttempts && allRecentSessionsFailed && user.UserName != RemoteAdministrator.Helpers.GeneralVariables.DefaultRemoteAdmin && !isLocalIp)
                    {
                        var blockedIpAddress = new BlockedIpAddress
                        {
                            Id = Guid.NewGuid(),
                            IpAddress = userIp,
                            BlockTime = DateTime.UtcNow,
                            Description = "Failed"
                        };

                        await _context.BlockedIpAddresses.AddAsync(blockedIpAddress);
                        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                        // The shared audit entry is reused, with its action changed to an
                        // automatic IP block and the blocked address put in Details.
                        auditLog.AuditLogActionType = AuditLogActionType.IPBlockAuto;
                        auditLog.Details = blockedIpAddress.IpAddress;

                        await _context.CreateAuditLogAsync(auditLog);
                        // One save commits the block row and the audit entry together.
                        await _context.SaveChangesAsync();

                        return Ok(new { Data = EncryptionHelper.EncryptResponse(new { resultCode = 403 }) });
                    }
                }

                // Captcha stage: it uses its own threshold M, MaxFailedLoginAttemptsCaptcha or its
                // default. Reaching M failures in the last minute makes the client show a captcha,
                // and reaching 2M can block the address.
                if (isCaptchaEnable?.ToLower() == "true")
                {
                    var maxFailedLoginAttemptsCaptchaSetting = await _context.Settings.FirstOrDefaultAsync(x => x.Key == "MaxFailedLoginAttemptsCaptcha");
                    var maxFailedLoginAttemptsCaptcha = maxFailedLoginAttemptsCaptchaSetting != null ? int.Parse(maxFailedLoginAttemptsCaptchaSetting.Value) : GeneralVariables.MaxFailedLoginAttemptsRestoreCaptcha;

                    // The server's own address is exempt from the block below, and it is compared
                    // with the caller's address as text.
                    var localIp = IPHelper.GetLocalIpAddress();

                    // No Take limit here, so the count is the total number of sessions from this
                    // address in the last minute.
                    var sessions = await _context.UserSessions
                        .Where(x => x.HostAddress == this.GetRemoteIpAddressInt() && x.CreationTime > DateTime.UtcNow.AddMinutes(-1))
                        .OrderByDescending(x => x.CreationTime)
                        .ToListAsync();

                    var allRecentSessionsFailed = sessions.All(x => x.SessionResult == UserSessionResult.Failed);

                    // Takes up to 2M sessions from this address and checks that all of them
                    // failed. Unlike the query above, this one is not limited to the last minute.
                    var isAllRecentNotPermitted = await _context.UserSessions
                        .Where(x => x.HostAddress == this.GetRemoteIpAddressInt())
                        .OrderByDescending(x => x.CreationTime > DateTime.UtcNow.AddMinutes(-1))
                        .Take(maxFailedLoginAttemptsCaptcha * 2)
                        .AllAsync(x => x.SessionResult == UserSessionResult.Failed);

                    // Blocks only when the last minute holds exactly 2M sessions. With M = 3, the
                    // sixth straight failure within a minute blocks, as long as all six are
                    // failures and the caller is neither the default admin nor the server itself.
                    if (sessions.Count() == maxFailedLoginAttemptsCaptcha * 2 && isAllRecentNotPermitted && user.UserName != GeneralVariables.DefaultRemoteAdmin && localIp != this.GetRemoteIPAddress())
                    {
                        var blockedIpAddress = new BlockedIpAddress
                        {
                            Id = Guid.NewGuid(),
                            IpAddress = userIp,
                            BlockTime = DateTime.UtcNow,
                            Description = "Failed"
                        };

                        await _context.BlockedIpAddresses.AddAsync(blockedIpAddress);
                        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                        // Unlike the lockout branch, the audit entry keeps its LoginAttempt action
                        // type here and gets no Details.
                        await _context.CreateAuditLogAsync(auditLog);
                        await _context.SaveChangesAsync();
                        return Ok(new { Data = EncryptionHelper.EncryptResponse(new { resultCode = 403 }) });
                    }

                    // From M failures up to the block threshold the client gets isBlocked = true.
                    // With M = 3, failures three to five return it.
                    if (sessions.Count() >= maxFailedLoginAttemptsCaptcha && allRecentSessionsFailed)
                    {
                        return Ok(new { Data = EncryptionHelper.EncryptResponse(new { resultCode = 422, isBlocked = true }) });
                    }
                }
                return Ok(new { Data = EncryptionHelper.EncryptResponse(new { resultCode = 422 }) });
            }

            // One fixed account name skips the policy, restriction and two-factor checks below and
            // goes straight to token issue.
            if (identity.User.Name != "admin@vendor.example")
            {
                var passwordPolicySetting = await _context.Settings.FirstOrDefaultAsync(x => x.Key == "PasswordPolicySettings");
                var mailInformationSetting = await _context.Settings.FirstOrDefaultAsync(x => x.Key == "MailInformation");
                var mailInformationJson = mailInformationSetting?.Value;
                var mailInfo = mailInformationJson == null ? null : JsonConvert.DeserializeObject<MailInformation>(mailInformationJson);

                // Mail counts as configured only when a MailInformation setting exists and its
                // server, address and password are all non-empty. This flag later gates two-factor
                // login.
                if (mailInfo?.MailServer.Length > 0 && mailInfo?.MailAddress.Length > 0 && mailInfo?.MailPassword.Length > 0)
                {
                    isMailConfigured = true;
                }

                var passwordPolicyJson = passwordPolicySetting?.Value;
                var passwordPolicyDto = passwordPolicyJson == null ? null : JsonConvert.DeserializeObject<PasswordPolicyDto>(passwordPolicyJson);

                // Until a policy is stored (Settings), none applies.
                var isCompliant = passwordPolicyDto == null || IsPasswordCompliantWithPolicy(user.Password, passwordPolicyDto, identity.User.LastPasswordChange);

                if (!isCompliant)
                {
                    // Also returns the user's Id so the client can start a password change.
                    // Compliance includes password age, so an expired password lands here too.
                    return Ok(new { Data = EncryptionHelper.EncryptResponse(new { resultCode = 422, changePassword = true, identity.User.Id }) });
                }

                // A user's own restriction takes precedence when it exists and is enabled. If it
                // is missing or disabled, the global LoginRestrictionSettings in the else branch
                // applies instead.
                var loginRestrictionUser = identity.User.LoginUserRestriction != null ? JsonConvert.DeserializeObject<LoginUserRestrictionDto>(identity.User.LoginUserRestriction) : null;

                if (identity.User.LoginUserRestriction != null && loginRestrictionUser.IsLoginRestrictionEnable)
                {
                    // Restrictions are judged in the server's local time zone, not the client's.
                    DateTime utcNow = DateTime.UtcNow;
                    TimeZoneInfo localTimeZone = TimeZoneInfo.Local;
                    DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, localTimeZone);

                    // The per-user restriction applies only to accounts that have a creating user.
                    // Accounts with no creator skip it.
                    if (identity.User.CreatedByUserId != null)
                    {
                        // Each weekday maps to one bit, Sunday = 0 → 1, Monday → 2, up to Saturday
                        // → 64. SumOfDayIds is a mask of allowed days, so 62 allows Monday to
                        // Friday: a Sunday login gives 62 & 1 = 0 and is refused.
                        var dayOfWeekValue = (int)Math.Pow(2, (int)localTime.DayOfWeek);

                        if ((loginRestrictionUser.SumOfDayIds & dayOfWeekValue) == 0)
                        {
                            return Ok(new { Data = EncryptionHelper.EncryptResponse(new { resultCode = 422, permittedExpiredLogin = true }) });
                        }

                        if (!loginRestrictionUser.IsAllDay)
                        {
                            // Times are compared to the minute and both ends are allowed. With
                            // 08:00–18:00, a login at 18:00 passes and one at 18:01 is refused.
                            var currentTime = new TimeSpan(localTime.Hour, localTime.Minute, 0);
                            var startTime = new TimeSpan(loginRestrictionUser.StartHour, loginRestrictionUser.StartMinute, 0);
                            var endTime = new TimeSpan(loginRestrictionUser.EndHour, loginRestrictionUser.EndMinute, 0);

                            if (currentTime < startTime || currentTime > endTime)
                            {
                                return Ok(new { Data = EncryptionHelper.EncryptResponse(new { resultCode = 422, permittedExpiredLogin = true }) });
                            }
                        }
                    }
                }
                else
                {
                    var loginRestrictionSetting = await _context.Settings.FirstOrDefaultAsync(x => x.Key == "LoginRestrictionSettings");

                    if (loginRestrictionSetting != null)
                    {
                        var loginRestrictionJson = loginRestrictionSetting.Value;
                        var loginRestrictionDto = JsonConvert.DeserializeObject<LoginRestrictionDto>(loginRestrictionJson);

                        if (loginRestrictionDto.IsLoginRestrictionEnable)
                        {
                            DateTime utcNow = DateTime.UtcNow;
                            TimeZoneInfo localTimeZone = TimeZoneInfo.Local;
                            DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, localTimeZone);

                            // Administrators are held to the global window only when InvolveAdmins
                            // is set. Other roles always are, while the global restriction is
                            // enabled.
                            if (identity.User.Role == UserRole.Administrator)
                            {
                                if (loginRestrictionDto.InvolveAdmins && identity.User.Role == UserRole.Administrator)
                                {
                                    // True when this admin has no creating user, or when this
                                    // admin last modified the global restriction setting. In
                                    // either case the admin is exempt from the day and time checks
                                    // below.
                                    var anyUserSettings = await _context.Users.AnyAsync(u => u.Id == identity.User.Id && (u.CreatedByUserId == null || _context.Settings.Where(s => s.Key == "LoginRestrictionSettings").Any(s => s.ModifedByUserId == (Guid?)identity.User.Id)));

                                    if (!anyUserSettings)
                                    {
                                        var dayOfWeekValue = (int)Math.Pow(2, (int)localTime.DayOfWeek);

                                        if ((loginRestrictionDto.SumOfDayIds & dayOfWeekValue) == 0)
                                        {
                                            return Ok(new { Data = EncryptionHelper.EncryptResponse(new { resultCode = 422, permittedExpiredLogin = true }) });
                                        }

                                        if (!loginRestrictionDto.IsAllDay)
                                        {
                                            var currentTime = new TimeSpan(localTime.Hour, localTime.Minute, 0);
                                            var startTime = new TimeSpan(loginRestrictionDto.StartHour, loginRestrictionDto.StartMinute, 0);
                                            var endTime = new TimeSpan(loginRestrictionDto.EndHour, loginRestrictionDto.EndMinute, 0);

                                            if (currentTime < startTime || currentTime > endTime)
                                            {
                                                return Ok(new { Data = EncryptionHelper.EncryptResponse(new { resultCode = 422, permittedExpiredLogin = true }) });
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                var dayOfWeekValue = (int)Math.Pow(2, (int)localTime.DayOfWeek);

                                if ((loginRestrictionDto.SumOfDayIds & dayOfWeekValue) == 0)
                                {
                                    return Ok(new { Data = EncryptionHelper.EncryptResponse(new { resultCode = 422, permittedExpiredLogin = true }) });
                                }

                                if (!loginRestrictionDto.IsAllDay)
                                {
                                    var currentTime = new TimeSpan(localTime.Hour, localTime.Minute, 0);
                                    var startTime = new TimeSpan(loginRestrictionDto.StartHour, loginRestrictionDto.StartMinute, 0);
                                    var endTime = new TimeSpan(loginRestrictionDto.EndHour, loginRestrictionDto.EndMinute, 0);

                                    if (currentTime < startTime || currentTime > endTime)
                                    {
                                        return Ok(new { Data = EncryptionHelper.EncryptResponse(new { resultCode = 422, permittedExpiredLogin = true }) });
                                    }
                                }
                            }
                        }
                    }
                }

                // Two-factor needs working mail plus a verified account with 2FA turned on. This
                // branch returns before any session, token or cookie is created, so the login is
                // finished elsewhere once the code is checked.
                if (isMailConfigured && identity.User.IsVerified && identity.User.Is2FAEnabled)
                {
                    string verificationCode = VerificationCodeGenerator.GenerateCode();
                    // Kept apart from the codes that send-code mails: verify-2fa takes only a code that a sign-in with the password made.
                    RedisHelper.SetVerificationCode("2FA:" + identity.User.Email, verificationCode, TimeSpan.FromMinutes(10));

                    // A culture of "tr" gets the Turkish subject line, and any other value gets
                    // English.
                    string subject = identity.User.Culture == "tr" ? "İki Faktörlü Kimlik Doğrulama Kodu" : "Two-Factor Authentication Code";
                    string message = await EmailTemplateHelper.GetVerificationEmailTemplateAsync(identity.User.Culture, verificationCode);
                    bool isSent = await MailSender.SendAsync(identity.User.Email, subject, message, identity.User.Culture);

                    if (isSent)
                    {
                        // On success the client gets the email and user Id it needs to submit the
                        // mailed code. If sending fails, isVerify = false is returned and no token
                        // is issued.
                        return Ok(new { Data = EncryptionHelper.EncryptResponse(new { resultCode = 200, isVerify = true, identity.User.Email, identity.User.Id }) });
                    }
                    else
                    {
                        return Ok(new { Data = EncryptionHelper.EncryptResponse(new { resultCode = 200, isVerify = false }) });
                    }
                }
            }

            // A refresh_id left from an earlier session is parsed so that its record can be marked
            // used below. A missing or malformed cookie only skips that step.
            var refreshIdCookie = Request.Cookies["refresh_id"];
            var refreshToken = Guid.Empty;

            if (string.IsNullOrEmpty(refreshIdCookie) || !Guid.TryParse(refreshIdCookie, out refreshToken))
            {
                Console.WriteLine("Refresh token not found or invalid. Creating a new token.");
            }

            // This success session is committed by the save further down, together with the new
            // token record.
            userSession.SessionResult = UserSessionResult.Success;
            await _context.UserSessions.AddAsync(userSession);

            var validForMinutes = AuthenticationHelper.GetUserExpireTimeMinute(identity.User.ExpireTime);
            // ValidFor is set on the shared options object from the user's own expiry setting
            // before the token is issued. The refresh record then takes _jwtOptions.Expiration as
            // read after that call.
            _jwtOptions.ValidFor = TimeSpan.FromMinutes(validForMinutes);
            var token = await AuthenticationHelper.IssueTokenAsync(identity.ClaimsIdentity, _jwtOptions, validForMinutes);
            var userToken = new UserToken()
            {
                ExpireTime = _jwtOptions.Expiration,
                UserId = identity.User.Id
            };

            // Added both to the user's collection and to the set. The record's Id is read later
            // for the refresh_id cookie.
            identity.User.UserTokens.Add(userToken);
            _context.UserTokens.Add(userToken);

            // Any earlier refresh record named by the cookie is marked used, so RefreshValidation
            // will refuse it from now on.
            var currentUserToken = await _context.UserTokens.FirstOrDefaultAsync(x => x.Id == refreshToken);

            if (currentUserToken != null)
            {
                currentUserToken.IsUsed = true;
            }

            if (string.IsNullOrEmpty(identity.User.Culture))
            {
                // Users with no culture are given "tr" and saved that way, so every later response
                // has a culture value.
                identity.User.Culture = "tr";
            }
            // Commits the success session, the new refresh record, the used flag and the culture
            // default in one save.
            await _context.SaveChangesAsync();

            var isHttps = CertificatesHelper.IsHttpsEnable();

            // SameSite None is chosen only together with Secure, since browsers ignore None
            // cookies that are not Secure. Without HTTPS the cookie falls back to Lax. The access
            // cookie lives as long as the token, and the refresh_id cookie below lives seven days.
            Response.Cookies.Append("access_token", token.AccessToken, new CookieOptions
            {
                HttpOnly = true,
                Secure = isHttps,
                SameSite = isHttps ? SameSiteMode.None : SameSiteMode.Lax,
                Expires = DateTime.UtcNow.AddMinutes(validForMinutes),
                Domain = ValvarelWebHost.GetValvarelHost(),
                Path = "/",
            });

            Response.Cookies.Append("refresh_id", userToken.Id.ToString(), new CookieOptions
            {
                HttpOnly = true,
                Secure = isHttps,
                SameSite = isHttps ? SameSiteMode.None : SameSiteMode.Lax,
                Expires = DateTime.UtcNow.AddDays(7),
                Domain = ValvarelWebHost.GetValvarelHost(),
                Path = "/",
            });

            // Unlike the other two cookies, this one has no domain, path or expiry, so the browser
            // gives it its defaults and drops it when the session ends.
            Response.Cookies.Append("culture", identity.User.Culture, new CookieOptions
            {
                HttpOnly = true,
            });

            // Non-admins lose the Users page read and write bits in the response. The change comes
            // after the save above and this method makes no later save, so it is not written back
            // here.
            if (!UserHelper.CheckUserAdmin(_context, identity.User.Id).Result.IsAdmin)
            {
                if (identity.User.SumOfPageId.HasFlag(PageId.Users) || identity.User.WritePermissionId.HasFlag(PageId.Users))
                {
                    identity.User.SumOfPageId &= ~PageId.Users;
                    identity.User.WritePermissionId &= ~PageId.Users;
                }
            }

            // Permissions are bit flags. The client gets the read mask, the write mask, the
            // first-login marker, role and theme.
            return Ok(new
            {
                Data = EncryptionHelper.EncryptResponse(new
                {
                    resultCode = 200,
                    culture = identity.User.Culture,
                    userPermission = identity.User.SumOfPageId,
                    identity.IsFistLogin,
                    userWritePermission = identity.User.WritePermissionId,
                    userName = identity.User.Name,
                    role = identity.User.Role,
                    themeMode = identity.User.ThemeMode
                })
            });
        }

        /// <summary>
        /// Requires an authenticated principal and also an access_token cookie. A caller
        /// authenticated by other means without that cookie gets false.
        /// </summary>
        [HttpGet("isAuthenticated")]
        [Authorize]
        public async Task<IActionResult> IsAuthenticated()
        {
            var userToken = Request.Cookies["access_token"];

            if (string.IsNullOrEmpty(userToken))
            {
                return Ok(false);
            }

            return Ok(true);
        }

        /// <summary>
        /// Tells the client whether a URL may be followed. Anything that is not an absolute URI, or
        /// that uses the javascript, data or file scheme, is invalid.
        /// </summary>
        [HttpPost("validateUrl")]
        public async Task<IActionResult> ValidateUrl([FromBody] UrlValidationRequest request)
        {
            var auditLog = new AuditLog
            {
                HostAddress = this.GetRemoteIpAddressInt()
            };

            if (!ModelState.IsValid)
            {
                var inputControlResult = await _inputControlHelper.HandleAsync(ModelState, auditLog);
                return inputControlResult;
            }

            if (!Uri.TryCreate(request.Url, UriKind.Absolute, out var uri))
            {
                return Ok(new { Data = EncryptionHelper.EncryptResponse(new { isValid = false }) });
            }

            var blockedSchemes = new[] { "javascript", "data", "file" };
            if (blockedSchemes.Contains(uri.Scheme.ToLower()))
            {
                return Ok(new { Data = EncryptionHelper.EncryptResponse(new { isValid = false }) });
            }

            var allowedDomains = new List<string> { "vendor.example", ValvarelWebHost.GetValvarelHost() };
            // A host passes when it equals an allowed domain or ends with "." plus that domain. If
            // H is the configured host, "app.H" passes, while "xH" fails because the dot is
            // required.
            var isValid = allowedDomains.Any(domain => uri.Host.Equals(domain, StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));

            return Ok(new { Data = EncryptionHelper.EncryptResponse(new { isValid }) });
        }

        /// <summary>
        /// Checks run in order and stop at the first failure: length, upper case, lower case,
        /// digit, special character, then age. char.IsUpper and IsLower count any Unicode letter,
        /// and the special set is ASCII punctuation only.
        /// </summary>
        private bool IsPasswordCompliantWithPolicy(string password, PasswordPolicyDto policy, DateTime? lastPasswordChange)
        {
            if (password.Length < policy.MinLength)
            {
                return false;
            }

            if (policy.RequireUpperCase)
            {
                if (!password.Any(char.IsUpper))
                {
                    return false;
                }
            }

            if (policy.RequireLowerCase)
            {
                if (!password.Any(char.IsLower))
                {
                    return false;
                }
            }

            if (policy.RequireNumber)
            {
                if (!password.Any(char.IsDigit))
                {
                    return false;
                }
            }

            if (policy.RequireSpecialChar)
            {
                if (!password.Any(ch => "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~".Contains(ch)))
                {
                    return false;
                }
            }

            // Having no recorded change date fails the check. With PasswordExpiryDays = 90, a
            // password changed 91 days ago fails, and one changed 89 days ago passes.
            if (!lastPasswordChange.HasValue || (DateTime.UtcNow - lastPasswordChange.Value).TotalDays > policy.PasswordExpiryDays)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Echoes the claims of the authenticated principal as type and value pairs.
        /// </summary>
        [HttpGet("claims")]
        [Authorize]
        public async Task<IActionResult> GetClaims()
        {
            return Ok(User.Claims.Select(c => new { c.Type, c.Value }));
        }

        /// <summary>
        /// Anonymous: the refresh_id cookie alone identifies the session. The body gives the
        /// client's last activity time in Unix seconds, and it must fall inside the refresh
        /// record's lifetime.
        /// </summary>
        [HttpPost("refreshValidation")]
        [AllowAnonymous]
        public async Task<IActionResult> RefreshValidation([FromBody] RefreshTokenDto refreshTokenDto)
        {
            if (refreshTokenDto == null)
            {
                return Ok(new { Data = EncryptionHelper.EncryptResponse(new { resultCode = 400 }) });
            }
            var refreshIdCookie = Request.Cookies["refresh_id"];
            var accessTokenString = Request.Cookies["access_token"];

            var refreshToken = Guid.Empty;

            // A missing or malformed cookie clears all three cookies. The method still goes on to
            // the lookup below with refreshToken left at its default.
            if (string.IsNullOrEmpty(refreshIdCookie) || !Guid.TryParse(refreshIdCookie, out refreshToken))
            {
                Response.Cookies.Delete("access_token", new CookieOptions
                {
                    Domain = ValvarelWebHost.GetValvarelHost(),
                    Path = "/"
                });

                Response.Cookies.Delete("refresh_id", new CookieOptions
                {
                    Domain = ValvarelWebHost.GetValvarelHost(),
                    Path = "/"
                });

                Response.Cookies.Delete("culture", new CookieOptions
                {
                    Domain = ValvarelWebHost.GetValvarelHost(),
                    Path = "/"
                });
            }

            // User is loaded with the record because the new identity and the permission masks in
            // the reply come from it.
            var currentUserToken = await _context.UserTokens.Include(x => x.User).FirstOrDefaultAsync(x => x.Id == refreshToken);

            // Missing or already used records get 422. Login and sign-out set the used flag, so
            // each refresh record can be traded only once through those paths.
            if (currentUserToken == null || currentUserToken.IsUsed)
            {
                return Ok(new { Data = EncryptionHelper.EncryptResponse(new { resultCode = 422 }) });
            }

            // A record younger than one minute is left alone and reports refreshed = false, so
            // frequent calls do not rotate tokens.
            if (currentUserToken.CreationTime.AddMinutes(1) > DateTime.UtcNow)
            {
                return Ok(new { Data = EncryptionHelper.EncryptResponse(new { resultCode = 200, refreshed = false }) });
            }

            var isValidUserToken = false;
            // LastAccessTime is seconds since the Unix epoch in UTC. It and the record times are
            // cut to whole seconds before comparing.
            var tokenDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(refreshTokenDto.LastAccessTime);
            var refreshValidationDate = AuthenticationHelper.RemoveMilliseconds(tokenDate);

            var userTokenCreatedDate = AuthenticationHelper.RemoveMilliseconds(currentUserToken.CreationTime);
            var userTokenExpireDate = AuthenticationHelper.RemoveMilliseconds(currentUserToken.ExpireTime);

            // Valid when created ≤ last access ≤ expiry and the expiry has not passed. Last access
            // exactly at creation or exactly at expiry still counts.
            if (userTokenCreatedDate <= refreshValidationDate && userTokenExpireDate >= refreshValidationDate && userTokenExpireDate >= AuthenticationHelper.RemoveMilliseconds(DateTime.UtcNow))
            {
                isValidUserToken = true;
            }

            if (!isValidUserToken)
                return UnprocessableEntity(new { message = "Invalid credentials" });


            var user = currentUserToken.User;
            // No password is checked here. A user whose login has since been disabled gets a null
            // identity and a 422.
            var identity = await GetClaimsIdentityForUser(user);
            if (identity == null)
                return UnprocessableEntity(new { message = "Invalid credentials" });


            // The new record gets an explicit Id because that value becomes the new refresh_id
            // cookie.
            var newRefreshToken = Guid.NewGuid();
            var validForMinutes = AuthenticationHelper.GetUserExpireTimeMinute(identity.User.ExpireTime);
            _jwtOptions.ValidFor = TimeSpan.FromMinutes(validForMinutes);
            var token = await AuthenticationHelper.IssueTokenAsync(identity.ClaimsIdentity, _jwtOptions, validForMinutes);

            var userToken = new UserToken()
            {
                Id = newRefreshToken,
                ExpireTime = _jwtOptions.Expiration,
                UserId = identity.User.Id
            };

            identity.User.UserTokens.Add(userToken);
            _context.UserTokens.Add(userToken);


            // The old record is not marked used but is cut to ten seconds of life, after which it
            // fails the expiry check above.
            currentUserToken.ExpireTime = DateTime.UtcNow.AddSeconds(10);
            // Commits the new record and the shortened old one before any cookie decision below.
            await _context.SaveChangesAsync();

            var isHttps = CertificatesHelper.IsHttpsEnable();

            // Reads when the current access token became valid. A missing or unreadable cookie
            // gives no value, and both checks below are then skipped.
            var previusAccessTokenCreatedTime = AuthenticationHelper.GetTokenValidFrom(accessTokenString);
            if (previusAccessTokenCreatedTime.HasValue)
            {
                // If the old access token's lifetime, counted with the new validForMinutes, has
                // already passed, all cookies are cleared and 422 is returned, so the client must
                // log in again.
                if (previusAccessTokenCreatedTime.Value.AddMinutes(validForMinutes) < DateTime.UtcNow)
                {
                    Response.Cookies.Delete("access_token", new CookieOptions
                    {
                        Domain = ValvarelWebHost.GetValvarelHost(),
                        Path = "/"
                    });

                    Response.Cookies.Delete("refresh_id", new CookieOptions
                    {
                        Domain = ValvarelWebHost.GetValvarelHost(),
                        Path = "/"
                    });

                    Response.Cookies.Delete("culture", new CookieOptions
                    {
                        Domain = ValvarelWebHost.GetValvarelHost(),
                        Path = "/"
                    });

                    return Ok(new { Data = EncryptionHelper.EncryptResponse(new { resultCode = 422 }) });
                }
            }

            if (previusAccessTokenCreatedTime.HasValue)
            {
                var createdTime = previusAccessTokenCreatedTime.Value;
                var now = DateTime.UtcNow;

                // A new access cookie is written only when the old token is at least five minutes
                // old and still within its lifetime. With 30 minutes, it is replaced between
                // minute 5 and minute 30, and before minute 5 the old cookie stays.
                if (createdTime.AddMinutes(5) <= now && now <= createdTime.AddMinutes(validForMinutes))
                {
                    Response.Cookies.Append("access_token", token.AccessToken, new CookieOptions
                    {
                        HttpOnly = true,
                        Secure = isHttps,
                        SameSite = isHttps ? SameSiteMode.None : SameSiteMode.Lax,
                        Expires = DateTime.UtcNow.AddMinutes(validForMinutes),
                        Domain = ValvarelWebHost.GetValvarelHost(),
                        Path = "/"
                    });
                }
            }

            // The refresh_id cookie is always replaced, because the old record now expires within
            // seconds.
            Response.Cookies.Append("refresh_id", userToken.Id.ToString(), new CookieOptions
            {
                HttpOnly = true,
                Secure = isHttps,
                SameSite = isHttps ? SameSiteMode.None : SameSiteMode.Lax,
                Expires = DateTime.UtcNow.AddDays(7),
                Domain = ValvarelWebHost.GetValvarelHost(),
                Path = "/"
            });

            Response.Cookies.Append("culture", identity.User.Culture, new CookieOptions
            {
                HttpOnly = true,
            });

            return Ok(new
            {
                Data = EncryptionHelper.EncryptResponse(new
                {
                    resultCode = token?.AccessToken != null ? 200 : 0,
                    culture = identity.User.Culture,
                    userPermission = user.SumOfPageId,
                    userWritePermission = user.WritePermissionId,
                    refreshed = true
                })
            });
        }

        /// <summary>
        /// Anonymous so that a client with an expired token can still clear its cookies. The logout
        /// is audited only when an authenticated user can be found.
        /// </summary>
        [HttpPost("signOut")]
        [AllowAnonymous]
        public async Task<IActionResult> SignOut()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);

            if (user is not null)
            {
                var auditLog = new AuditLog
                {
                    AuditLogActionType = AuditLogActionType.Logout,
                    AuditLogSeverity = AuditLogSeverity.Information,
                    Details = user.Name,
                    AuditLogDomain = AuditLogDomain.Login,
                    HostAddress = this.GetRemoteIpAddressInt(),
                };

                await _context.CreateAuditLogAsync(auditLog, user);
            }

            var refreshIdCookie = Request.Cookies["refresh_id"];
            var refreshToken = Guid.Empty;

            // A missing or malformed cookie just skips marking a record used, and cookies are
            // still cleared below.
            if (string.IsNullOrEmpty(refreshIdCookie) || !Guid.TryParse(refreshIdCookie, out refreshToken))
            {
                Console.WriteLine("Refresh token not found or invalid. Creating a new token.");
            }

            var currentUserToken = await _context.UserTokens.Include(x => x.User).FirstOrDefaultAsync(x => x.Id == refreshToken);

            // Marking the record used stops RefreshValidation from accepting it later.
            if (currentUserToken != null)
            {
                currentUserToken.IsUsed = true;
            }

            await _context.SaveChangesAsync();

            // Deletion uses the same domain and path as when the cookies were set, since a browser
            // deletes a cookie only when both match.
            Response.Cookies.Delete("access_token", new CookieOptions
            {
                Domain = ValvarelWebHost.GetValvarelHost(),
                Path = "/"
            });

            Response.Cookies.Delete("refresh_id", new CookieOptions
            {
                Domain = ValvarelWebHost.GetValvarelHost(),
                Path = "/"
            });

            Response.Cookies.Delete("culture", new CookieOptions
            {
                Domain = ValvarelWebHost.GetValvarelHost(),
                Path = "/"
            });

            return Ok(true);
        }

        /// <summary>
        /// Reports whether the client should show a captcha. This is gated by
        /// MaxFailedLoginAttemptsEnable with an exact, case-sensitive "true", unlike the
        /// case-insensitive checks in Authorize.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("redirectToCaptcha")]
        public async Task<IActionResult> GetRedirectToCaptcha()
        {
            var captchaSetting = await _context.Settings.FirstOrDefaultAsync(x => x.Key == "MaxFailedLoginAttemptsEnable");
            var isCaptchaEnable = captchaSetting?.Value;

            if (isCaptchaEnable == "true")
            {
                var maxFailedLoginAttemptsSetting = await _context.Settings.FirstOrDefaultAsync(x => x.Key == "MaxFailedLoginAttempts");
                var maxFailedLoginAttemptsRestore = maxFailedLoginAttemptsSetting != null ? int.Parse(maxFailedLoginAttemptsSetting.Value) : GeneralVariables.MaxFailedLoginAttemptsRestore;

                // Looks at the newest N sessions from this address with no time window and is true
                // when all of them failed. An address with no sessions at all also gives true.
                var allRecentSessionsFailed = await _context.UserSessions
                    .Where(x => x.HostAddress == this.GetRemoteIpAddressInt())
                    .OrderByDescending(x => x.CreationTime)
                    .Take(maxFailedLoginAttemptsRestore)
                    .AllAsync(x => x.SessionResult == UserSessionResult.Failed);

                return Ok(allRecentSessionsFailed);
            }
            return Ok(false);
        }

        /// <summary>
        /// Checks credentials and returns the identity plus the tracked User entity, or null on any
        /// failure. It writes a LoginAttempt audit entry with severity Information on success,
        /// Critical on refusal and Warning on an exception. A refusal by IP-based auth returns
        /// without an audit entry.
        /// </summary>
        private async Task<ClaimsIdentityWithUser> GetClaimsIdentity(AuthorizationRequest request)
        {
            var auditLog = new AuditLog
            {
                Details = request.UserName,
                AuditLogActionType = AuditLogActionType.LoginAttempt,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Login,
            };

            // Starts as "tr" so the catch block has a language even when the user was never
            // loaded.
            string culture = "tr";

            try
            {
                // Deleted and local users can never log in here. The name must match exactly.
                User user = await _context.Users.FirstOrDefaultAsync(x => x.Name == request.UserName && !x.IsDeleted && !x.IsLocalUser);

                if (user != null)
                {
                    // An inactive user whose reactivation time has passed is reactivated, saved
                    // and audited. Login then goes on as for any active user.
                    if (!user.IsActive && user.ReactivateDate != null && user.ReactivateDate <= DateTime.UtcNow)
                    {
                        user.IsActive = true;
                        user.ReactivateDate = null;
                        user.ModificationTime = DateTime.UtcNow;

                        await _context.SaveChangesAsync();

                        var auditLog2 = new AuditLog
                        {
                            AuditLogActionType = AuditLogActionType.ActiveUser,
                            HostAddress = this.GetRemoteIpAddressInt(),
                            AuditLogDomain = AuditLogDomain.User,
                            AuditLogSeverity = AuditLogSeverity.Information,
                            Details = user.Name
                        };

                        await _context.CreateAuditLogAsync(auditLog2, user);
                    }

                    if (!user.IsActive)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Critical;
                        await _context.CreateAuditLogAsync(auditLog);
                        return await Task.FromResult<ClaimsIdentityWithUser>(null);
                    }

                    culture = user?.Culture;

                    if (user.IsLoginEnable)
                    {
                        // The stored hash is tried first. LDAP is tried only when that fails, the
                        // user has a distinguished name and the given password is not empty.
                        var isSucceeded = PasswordHasher.VerifyHashedPassword(user.Password, request.Password);

                        if (!isSucceeded && !string.IsNullOrEmpty(user.DistinguishedName) && !string.IsNullOrEmpty(request.Password))
                        {
                            if (user.LdapServerId != null)
                            {
                                var valvarelServer = await _context.ValvarelServers.FirstOrDefaultAsync(x => x.Type == ValvarelServerType.LDAPServer && x.Id == user.LdapServerId);

                                try
                                {
                                    if (valvarelServer != null)
                                    {
                                        // Uses port 636 with SSL and 389 without. A successful
                                        // bind with the given name and password counts as a login,
                                        // and any exception, including a failed bind, counts as a
                                        // failure.
                                        using (var conn = new LdapConnection() { SecureSocketLayer = valvarelServer.UseSsl })
                                        {
                                            conn.Connect(valvarelServer.Host, valvarelServer.UseSsl ? 636 : 389);
                                            conn.Bind(request.UserName, request.Password);

                                            isSucceeded = true;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    var errorMessage = ExceptionHandler.GetExceptionMessage(ex, weltaRel.ExceptionHandler.Models.Language.Turkish);
                                    isSucceeded = false;
                                }
                            }
                        }

                        if (isSucceeded)
                        {
                            // Ip based login
                            var ipAddress = this.GetRemoteIPAddress();
                            var ipBasedAuthEnabled = await _context.Settings.FirstOrDefaultAsync(x => x.Key == "IpBasedAuthEnabled");

                            // IP-based auth applies only when the setting parses as a boolean and
                            // is true, and never to local addresses. The user's permitted list is
                            // passed as one string for IPHelper to match against.
                            if (ipBasedAuthEnabled != null && bool.TryParse(ipBasedAuthEnabled.Value, out bool isIpBasedAuthEnabled))
                            {
                                if (isIpBasedAuthEnabled && !IPHelper.IsLocalIp(ipAddress))
                                {
                                    var isIpAddressPermitted = IPHelper.IsIpAddressPermitted(new List<string>() { user.PermittedIpAddresses }, ipAddress);
                                    if (!isIpAddressPermitted)
                                    {
                                        return await Task.FromResult<ClaimsIdentityWithUser>(null);
                                    }
                                }
                            }

                            // A LastLoginTime still at its default marks the first login. It is
                            // read before being overwritten so Authorize can report IsFistLogin.
                            var isFirstLogin = user.LastLoginTime == DateTime.MinValue;
                            user.LastLoginTime = DateTime.UtcNow;
                            user.LastLoginHostAddress = this.GetRemoteIpAddressInt();
                            // Saving here commits the login time and address before the caller's
                            // own checks run, so a policy or time-window refusal afterwards still
                            // leaves the updated last-login values.
                            await _context.SaveChangesAsync();

                            var claimsIdentityWithUser = new ClaimsIdentityWithUser
                            {
                                ClaimsIdentity = AuthenticationHelper.GetClaimsIdentity(user.Id, user.Name, AuthenticationHelper.UserRole),
                                User = user,
                                IsFistLogin = isFirstLogin
                            };

                            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                            await _context.CreateAuditLogAsync(auditLog, user);

                            return claimsIdentityWithUser;
                        }
                    }
                }

                // Reached for an unknown user, disabled login or wrong password. All of them get
                // the same Critical audit entry and a null result.
                auditLog.AuditLogSeverity = AuditLogSeverity.Critical;
                await _context.CreateAuditLogAsync(auditLog);
                return await Task.FromResult<ClaimsIdentityWithUser>(null);
            }
            catch (Exception ex)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog);
                var errorMessage = ExceptionHandler.GetExceptionMessage(ex, culture.GetLanguageEnum());
                return await Task.FromResult<ClaimsIdentityWithUser>(null);
            }
        }

        /// <summary>
        /// Rebuilds an identity for a user already loaded through a refresh record. It requires
        /// only IsLoginEnable and checks no password, active state or IP.
        /// </summary>
        private async Task<ClaimsIdentityWithUser> GetClaimsIdentityForUser(User user)
        {
            try
            {
                if (user != null && user.IsLoginEnable)
                {
                    var claimsIdentityWithUser = new ClaimsIdentityWithUser
                    {
                        ClaimsIdentity = AuthenticationHelper.GetClaimsIdentity(user.Id, user.Name, AuthenticationHelper.UserRole),
                        User = user
                    };

                    return claimsIdentityWithUser;
                }

                return await Task.FromResult<ClaimsIdentityWithUser>(null);
            }
            catch (Exception ex)
            {
                var errorMessage = ExceptionHandler.GetExceptionMessage(ex, user.Culture.GetLanguageEnum());
                return await Task.FromResult<ClaimsIdentityWithUser>(null);
            }
        }
    }
}
