/*
 * Serves the security part of the settings API: it reads and writes settings rows that store JSON
 * under fixed keys, lists blocked IP addresses and restricted users, tests mail and proxy
 * connections, queues exception-report tasks and checks the remote address against users'
 * permitted addresses. Most actions first resolve the authenticated user through _context and call
 * UserHelper.CheckUserPermission before reading or writing data. The two setters save the setting
 * first and write an AuditLog after the save. The login-restriction setter also reaches into the
 * shared SessionManagementHub.UserSessions map and sends messages through _hub to end live
 * sessions.
 */
using System.Net;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using weltaRel.ExceptionHandler;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Hubs;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Workflow;
using Newtonsoft.Json;
using ICredentialsByHost = System.Net.ICredentialsByHost;
using NetworkCredential = System.Net.NetworkCredential;
using Language = weltaRel.ExceptionHandler.Models.Language;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.SignalR;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class SettingsController : Controller
    {
        [AllowAnonymous]
        [HttpGet]
        [Route("getMailServerStatus")]
        public async Task<IActionResult> GetMailServerStatus()
        {
            // Anonymous callers get only a yes or no; none of the stored mail fields are sent
            // back.
            var mailInformationSettingRecord = await _context.Settings.FirstOrDefaultAsync(x => x.Key == "MailInformation");
            if (mailInformationSettingRecord == null)
            {
                return Ok(false);
            }

            var mailInformation =
                JsonConvert.DeserializeObject<MailInformation>(mailInformationSettingRecord.Value);

            if (mailInformation == null)
            {
                return Ok(false);
            }

            // True only when the row exists, its JSON deserializes, and neither the address nor
            // the server equals the empty string.
            if (mailInformation.MailAddress == "" ||
                mailInformation.MailServer == "")
            {
                return Ok(false);
            }

            return Ok(true);
        }

        [HttpGet]
        [Route("getProxySettings")]
        public async Task<IActionResult> GetProxySettings()
        {
            // A missing row gives 404, and a row whose JSON deserializes to null gives 400. This
            // lets the caller tell "never saved" apart from "unreadable".
            var proxySettingRecord = await _context.Settings.FirstOrDefaultAsync(x => x.Key == "ProxyInformation");
            if (proxySettingRecord == null)
            {
                return NotFound();
            }

            var proxyInformation =
                JsonConvert.DeserializeObject<ProxyInformation>(proxySettingRecord.Value);

            if (proxyInformation == null)
            {
                return BadRequest();
            }

            // The stored proxy password is blanked on the returned object, so it is never sent to
            // the client.
            proxyInformation.Password = "";

            return Ok(proxyInformation);
        }

        [HttpGet]
        [Route("getBlockedIpListSettings")]
        public async Task<IActionResult> GetBlockedIpListSettings()
        {
            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            // Permission is checked before the blocked-address table is queried.
            UserHelper.CheckUserPermission(_context, currentUser, PageId.Settings, PageId.BlockedIpAddresses);

            // The projection stays an IQueryable, so DataTableQuery.ExecuteAsync gets an untouched
            // query and not rows already loaded into memory.
            var queryableBlockedIpAddresses =
                _mapper.ProjectTo<BlockedIpAddressesDto>(_context.BlockedIpAddresses);

            var dataTableQueryResult =
                await DataTableQuery.ExecuteAsync(this, queryableBlockedIpAddresses, x => x);

            return Ok(dataTableQueryResult);
        }

        [HttpGet]
        [Route("getRestrictedUsers")]
        public async Task<IActionResult> GetRestrictedUsers(string filter = "", string order = "", int skip = 0,
            int limit = 10)
        {
            var currentUser = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, currentUser, PageId.Settings, PageId.BlockedIpAddresses);

            // Only users with a non-empty login restriction and a creator are kept. The caller and
            // deleted users are left out.
            var query = _context.Users
                .Where(user =>
                    !string.IsNullOrEmpty(user.LoginUserRestriction) && user.CreatedByUserId != null &&
                    user.Id != currentUser.Id && !user.IsDeleted);

            if (!string.IsNullOrEmpty(filter))
            {
                // The filter matches a substring of either Name or FullName.
                query = query.Where(user => user.Name.Contains(filter) || user.FullName.Contains(filter));
            }

            if (!string.IsNullOrWhiteSpace(order))
            {
                // A leading "-" means descending: "-name" sorts Name descending and "name" sorts
                // it ascending. Any other key, such as "email", falls back to ascending Name. An
                // empty order adds no sort before Skip/Take.
                var descending = order.StartsWith("-");
                string orderBy = descending ? order.Substring(1) : order;

                query = orderBy switch
                {
                    "name" => descending
                        ? query.OrderByDescending(user => user.Name)
                        : query.OrderBy(user => user.Name),
                    _ => query.OrderBy(user => user.Name)
                };
            }

            // totalCount is taken from the filtered query before paging, so it counts all matches
            // and not just the current page.
            var totalCount = await query.CountAsync();

            // Skip and Take are applied before the projection, so only one page of rows is mapped
            // to RestrictedUserDto.
            var data = await query
                .Skip(skip)
                .Take(limit)
                .ProjectTo<RestrictedUserDto>(_mapper.ConfigurationProvider)
                .ToListAsync();

            var count = await query.CountAsync();

            return Ok(new
            {
                data,
                count,
                totalCount
            });
        }

        [HttpGet]
        [AllowAnonymous]
        [Route("getPasswordPolicySettings")]
        public async Task<IActionResult> GetPasswordPolicySettings()
        {
            // Anonymous access lets the policy be read before login.
            var passwordPolicySettingRecord =
                await _context.Settings.FirstOrDefaultAsync(x => x.Key == "PasswordPolicySettings");

            if (passwordPolicySettingRecord == null)
            {
                return NotFound();
            }

            var passwordPolicyDto =
                JsonConvert.DeserializeObject<PasswordPolicyDto>(passwordPolicySettingRecord.Value);

            if (passwordPolicyDto == null)
            {
                return BadRequest();
            }

            return Ok(passwordPolicyDto);
        }

        [HttpPost]
        [Route("setPasswordPolicySettings")]
        public async Task<IActionResult> SetPasswordPolicySettings(
            [FromBody] PasswordPolicyDto passwordPolicy)
        {
            // The audit entry is created before the permission check so that the check can receive
            // it, with the caller's address already set.
            var auditLog = new AuditLog
            {
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Setting,
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.BlockedIpAddresses, PageId.Settings, auditLog);

            // MinLength must lie within 8 to 256 inclusive; 7 and 257 are rejected, while 8 and
            // 256 are accepted. A null body is rejected here as well, after the permission check.
            if (passwordPolicy == null || passwordPolicy.MinLength < 8 || passwordPolicy.MinLength > 256)
            {
                return BadRequest("Invalid password policy settings.");
            }

            var passwordPolicySettingRecord =
                _context.Settings.FirstOrDefault(x => x.Key == "PasswordPolicySettings");

            // The row is inserted the first time and overwritten with fresh JSON on later calls.
            // Either way, one SaveChangesAsync persists it.
            if (passwordPolicySettingRecord == null)
            {
                passwordPolicySettingRecord = new Setting()
                {
                    Key = "PasswordPolicySettings",
                    Value = JsonConvert.SerializeObject(passwordPolicy),
                };

                await _context.Settings.AddAsync(passwordPolicySettingRecord);
            }
            else
            {
                passwordPolicySettingRecord.Value = JsonConvert.SerializeObject(passwordPolicy);
            }

            await _context.SaveChangesAsync();

            // The detail is a pipe-separated line that starts with the user name. The expiry value
            // logged is PasswordExpiryDays divided by 30.
            string detail =
                $"{user.Name}|{passwordPolicy.MinLength}|{passwordPolicy.PasswordExpiryDays / 30}|{passwordPolicy.RequireUpperCase}|{passwordPolicy.RequireLowerCase}|{passwordPolicy.RequireNumber}|{passwordPolicy.RequireSpecialChar}";

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.AuditLogActionType = AuditLogActionType.PasswordPolicyModify;
            auditLog.Details = detail;
            // The audit entry is written only after the setting has been saved.
            await _context.CreateAuditLogAsync(auditLog, user);

            return Ok();
        }

        [HttpGet]
        [AllowAnonymous]
        [Route("getLoginRestrictionSettings")]
        public async Task<IActionResult> GetLoginRestrictionSettings()
        {
            // Like the password policy, this is readable without authentication.
            var loginRestrictionSettingsRecord =
                await _context.Settings.FirstOrDefaultAsync(x => x.Key == "LoginRestrictionSettings");

            if (loginRestrictionSettingsRecord == null)
            {
                return NotFound();
            }

            var loginRestrictionSettings =
                JsonConvert.DeserializeObject<LoginRestrictionDto>(loginRestrictionSettingsRecord.Value);

            if (loginRestrictionSettings == null)
            {
                return BadRequest();
            }

            return Ok(loginRestrictionSettings);
        }

        [HttpPost]
        [Route("setLoginRestrictionSettings")]
        public async Task<IActionResult> SetLoginRestrictionSettings(
            [FromBody] LoginRestrictionDto loginRestrictionSettings)
        {
            var auditLog = new AuditLog
            {
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Setting,
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.BlockedIpAddresses, PageId.Settings, auditLog);

            if (loginRestrictionSettings == null)
            {
                return BadRequest();
            }

            // The insert-or-update pattern matches the password policy setter, keyed on
            // "LoginRestrictionSettings".
            var loginRestrictionSettingsRecord =
                await _context.Settings.FirstOrDefaultAsync(x => x.Key == "LoginRestrictionSettings");

            if (loginRestrictionSettingsRecord == null)
            {
                loginRestrictionSettingsRecord = new Setting()
                {
                    Key = "LoginRestrictionSettings",
                    Value = JsonConvert.SerializeObject(loginRestrictionSettings),
                };

                await _context.Settings.AddAsync(loginRestrictionSettingsRecord);
            }
            else
            {
                loginRestrictionSettingsRecord.Value = JsonConvert.SerializeObject(loginRestrictionSettings);
            }

            await _context.SaveChangesAsync();

            // Every user with a creator is selected, whether or not restriction is enabled.
            // Administrators are included only when InvolveAdmins is true. For example, with
            // InvolveAdmins false, an administrator and a standard user with creators yield only
            // the standard user's Id.
            var usersToLogOut = await _context.Users
                .Where(u => u.CreatedByUserId != null &&
                            (loginRestrictionSettings.InvolveAdmins || u.Role != UserRole.Administrator))
                .Select(u => u.Id)
                .ToListAsync();

            foreach (var userId in usersToLogOut)
            {
                // Each live connection of a selected user gets a "terminateSession" message. Then
                // the user's entry is removed from the shared session map, so a later pass finds
                // nothing for that user.
                if (SessionManagementHub.UserSessions.TryGetValue(userId, out var userSessions))
                {
                    foreach (var session in userSessions)
                    {
                        await _hub.Clients.Client(session.ConnectionId)
                            .SendAsync("terminateSession");
                    }

                    SessionManagementHub.UserSessions.TryRemove(userId, out _);
                }
                else
                {
                    // Users without a live session are only reported on the console.
                    Console.WriteLine($"No active sessions found for user {userId}.");
                }
            }

            // The summed day ids and the hour/minute range are turned into text only for the audit
            // detail; the saved JSON keeps the raw values.
            string settingsAllowedDays = TimeRangeHelper.GetDayNumbersFromSumOfDayIds(
                loginRestrictionSettings.SumOfDayIds
            );

            string dateTimeTime = TimeRangeHelper.GetTimeRangeString(
                loginRestrictionSettings.StartHour,
                loginRestrictionSettings.StartMinute,
                loginRestrictionSettings.EndHour,
                loginRestrictionSettings.EndMinute,
                loginRestrictionSettings.IsAllDay
            );

            string detail =
                $"{user.Name}|{loginRestrictionSettings.IsLoginRestrictionEnable}|{settingsAllowedDays}|{loginRestrictionSettings.IsAllDay}|{loginRestrictionSettings.InvolveAdmins}|{dateTimeTime}";

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.AuditLogActionType = AuditLogActionType.LoginRestrictionSettingsModify;
            auditLog.Details = detail;
            await _context.CreateAuditLogAsync(auditLog, user);

            return Ok();
        }

        [HttpPost]
        [Route("createExceptionReports")]
        public async Task<IActionResult> CreateExceptionReports()
        {
            // The audit entry's type and severity are fixed up front, because this action has no
            // input that would change them.
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Delete,
                AuditLogSeverity = AuditLogSeverity.Information,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Setting
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.BlockedIpAddresses, PageId.Settings);

            // The task name is a prefix chosen by culture ("en" or any other value) plus the UTC
            // time to the millisecond, so two requests in the same millisecond get the same name.
            var serverTaskName = user?.Culture == "en"
                ? "ExceptionReports_" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff")
                : "HataRaporları_" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");

            // The task is saved with its ReportId entry before any check on the logs, so a task
            // row exists even when no report is produced.
            var serverTask = ServerTaskHelper.CreateServerTask(serverTaskName,
                ServerTaskStatus.Waiting, ServerTaskType.ExceptionLogs, "");

            var reportId = Guid.NewGuid().ToString();

            var reportIdEntry = ServerTaskHelper.CreateServerTaskEntry("ReportId",
                reportId,
                ServerTaskEntryType.StringType, serverTask.Id);

            serverTask.ServerTaskEntries.Add(reportIdEntry);

            await _context.ServerTasks.AddAsync(serverTask);

            await _context.SaveChangesAsync();

            var exceptionLogsQuery = _context.ExceptionLogs
                .AsNoTracking();

            // AnyAsync checks only for existence. With no exception logs, the saved task is marked
            // Failed with a message in the user's language and the request ends with 404.
            if (!await exceptionLogsQuery.AnyAsync())
            {
                serverTask.Status = ServerTaskStatus.Failed;
                serverTask.ErrorMessage = user?.Culture == "en" ? "Exception Report not found" : "Hata Raporu bulunamadı";
                await _context.SaveChangesAsync();
                return NotFound("exceptionLogsNotFound");
            }

            // The task stays Waiting; the actual report is built later by the scheduled work.
            serverTask.Status = ServerTaskStatus.Waiting;
            await _context.SaveChangesAsync();

            // The work runs about five seconds after this request returns. It receives the saved
            // task's Id and the user's language, and the request does not wait for it.
            WorkflowTaskScheduler.Schedule(
                TimeSpan.FromSeconds(5),
                async () =>
                {
                    await ExceptionLogsHelper.CreateLog(serverTask.Id, user.Culture.GetLanguageEnum());
                },
                true
            );

            await _context.CreateAuditLogAsync(auditLog, user);

            return Ok(true);
        }

        [HttpPost]
        [Route("testMailConnection")]
        public async Task<IActionResult> TestMailConnection([FromBody] MailInformation mailInformation)
        {
            var currentUser = await this.FindAuthenticatedUserAsync(_context);

            var auditLog = new AuditLog
            {
                HostAddress = this.GetRemoteIpAddressInt()
            };

            // Invalid model input is handed to _inputControlHelper, which produces the response.
            // This happens before the permission check.
            if (!ModelState.IsValid)
            {
                var result = await _inputControlHelper.HandleAsync(ModelState, auditLog, currentUser);
                return result;
            }

            UserHelper.CheckUserPermission(_context, currentUser, PageId.BlockedIpAddresses, PageId.Settings);

            if (mailInformation == null)
            {
                return BadRequest();
            }

            try
            {
                // The test sends a mail from the configured address to itself, with an empty body,
                // over the given host, port and SSL setting. The using block disposes the client
                // whether or not the send succeeds.
                using (var smtpClient = new SmtpClient())
                {
                    smtpClient.UseDefaultCredentials = false;
                    smtpClient.Host = mailInformation.MailServer;
                    smtpClient.Port = mailInformation.Port;
                    smtpClient.EnableSsl = mailInformation.Ssl;
                    smtpClient.Credentials = new NetworkCredential(mailInformation.MailAddress,
                        mailInformation.MailPassword);
                    smtpClient.Send(mailInformation.MailAddress, mailInformation.MailAddress,
                        "LansaRa Security Center - Test Mail", "");
                }
            }
            catch (Exception ex)
            {
                // Only this exact exception message is turned into the key "FailureSendingMail".
                // Any other error returns its message through GetExceptionMessage with
                // Language.Turkish.
                if (ex.Message == "Failure sending mail.")
                {
                    return BadRequest("FailureSendingMail");
                }

                return BadRequest(ex.GetExceptionMessage(Language.Turkish));
            }

            return Ok(true);
        }

        [HttpPost]
        [Route("testProxyConnection")]
        public async Task<IActionResult> TestProxyConnection([FromBody] ProxyInformation proxyInformation)
        {
            var currentUser = await this.FindAuthenticatedUserAsync(_context);

            var auditLog = new AuditLog
            {
                HostAddress = this.GetRemoteIpAddressInt()
            };

            if (!ModelState.IsValid)
            {
                var result = await _inputControlHelper.HandleAsync(ModelState, auditLog, currentUser);
                return result;
            }

            UserHelper.CheckUserPermission(_context, currentUser, PageId.BlockedIpAddresses, PageId.Settings);

            if (proxyInformation == null)
            {
                return BadRequest();
            }

            try
            {
                // The TcpClient constructor opens the connection, so reaching Close means the host
                // and port accepted a TCP connection. Only SocketException is turned into 400;
                // other exceptions are not caught here.
                using var client = new TcpClient(proxyInformation.Host, proxyInformation.Port);
                client.Close();
            }
            catch (SocketException e)
            {
                return BadRequest(e.GetExceptionMessage(Language.Turkish));
            }

            return Ok();
        }

        [HttpGet("checkHaveUserPermittedIpAddress")]
        public async Task<IActionResult> DoUsersHaveAllowedIpAddresses()
        {
            var currentUser = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, currentUser, PageId.BlockedIpAddresses, PageId.Settings);

            // The query skips the default remote admin account and users who are inactive or
            // cannot log in. If no remaining user has permitted addresses, the caller gets
            // "NotFoundPermittedIpAddress" and no address comparison takes place.
            var permittedIpAddressesRecord = await _context.Users
                .AnyAsync(x => !string.IsNullOrEmpty(x.PermittedIpAddresses) && !string.Equals(x.Name, GeneralVariables.DefaultRemoteAdmin) && x.IsActive && x.IsLoginEnable);

            if (!permittedIpAddressesRecord)
            {
                return NotFound("NotFoundPermittedIpAddress");
            }

            var remoteIP = this.GetRemoteIPAddress();

            var permittedIpAddressList = await _context.Users
                .Where(x => !string.IsNullOrEmpty(x.PermittedIpAddresses) && !string.Equals(x.Name, GeneralVariables.DefaultRemoteAdmin) && x.IsActive && x.IsLoginEnable)
                .Select(x => x.PermittedIpAddresses).ToListAsync();

            // The remote address must equal one of the addresses in a user's stored value. A
            // stored value holding several addresses is split into its single addresses first.
            var remoteIpText = remoteIP.ToString();
            // Matching is exact text equality per entry. A stored "A; B" yields the entries "A"
            // and "B", and a remote address passes only if its text equals one of them; any user's
            // list may supply the match.
            if (!permittedIpAddressList.Any(addresses => addresses
                    .Split(new[] { ',', ';', ' ', '\t', '\r', '\n' },
                        StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Contains(remoteIpText)))
            {
                return NotFound("IpNotPermittedIpAddress");
            }

            return Ok();
        }
    }
}
