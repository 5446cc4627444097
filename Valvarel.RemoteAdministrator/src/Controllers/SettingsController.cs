using AutoMapper;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Common.Security;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Hubs;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public partial class SettingsController : Controller
    {
        private readonly ValvarelDbContext _context;
        private readonly IMapper _mapper;
        private IHubContext<SessionManagementHub> _hub;
        private readonly HandleExceededInputControlHelper _inputControlHelper;

        private readonly string _updateRootUrl = ValvarelWebHost.GetUpdateUrl();
        private readonly string _sandboxRootUrl = "https://sandbox.update-service.example:35860";
        private readonly string _tipRootUrl = "https://tip.update-service.example";

        public SettingsController(
            ValvarelDbContext context,
            IMapper mapper,
            IHubContext<SessionManagementHub> hub,
            HandleExceededInputControlHelper inputControlHelper
        )
        {
            _context = context;
            _mapper = mapper;
            _hub = hub;
            _inputControlHelper = inputControlHelper;
        }

        // Left out of the build: Get and Put of the settings written against another design (a
        // HandleApiOperationAsync wrapper, SettingsHelper.InternalGet/InternalPut) that nothing here
        // declares; GET api/Settings is served by SettingsController.Read.cs. POST api/Settings is
        // SettingsController.Save.cs's Post, which hands each entry whose key it does not name to Post below.
#if SETTINGS_OTHER_DESIGN
        [HttpGet]
        public async Task<IActionResult> Get()
        {
            return await HandleApiOperationAsync(async () =>
            {
                var result = await new SettingsHelper().InternalGet(_context);
                return Ok(result);
            });
        }

        [HttpPut]
        public async Task<IActionResult> Put([FromBody] List<SettingEntryUpdateDto> entries)
        {
            return await HandleApiOperationAsync<List<SettingEntryUpdateDto>>(async () =>
            {
                return await new SettingsHelper().InternalPut(_context, entries);
            });
        }
#endif

        [NonAction]
        public async Task<IActionResult> Post([FromBody] SettingEntryDto entry)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Modify,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Setting,
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            }

            UserHelper.CheckUserPermission(
                _context,
                user,
                PageId.Settings,
                PageId.Undefined,
                auditLog
            );
            var result = await new SettingsHelper().InternalPost(_context, entry);

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            await _context.CreateAuditLogAsync(auditLog, user);

            return Ok(result);
        }

        [HttpPost]
        [Route("setMailSettings")]
        public async Task<IActionResult> SetMailSettings(
            [FromBody] MailInformation mailInformation
        )
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.EmailModify,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Setting,
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            }

            UserHelper.CheckUserPermission(
                _context,
                user,
                PageId.Settings,
                PageId.Undefined,
                auditLog
            );

            var oldMailInformationSetting = _context.Settings.FirstOrDefault(x =>
                x.Key == "MailInformation"
            );
            if (oldMailInformationSetting == null)
            {
                mailInformation.MailPassword = StringEncryptor.Encrypt(
                    mailInformation.MailPassword,
                    "ENCRYPTION_KEY_PLACEHOLDER"
                );
                oldMailInformationSetting = new Setting
                {
                    Key = "MailInformation",
                    Value = JsonConvert.SerializeObject(mailInformation),
                };
                await _context.Settings.AddAsync(oldMailInformationSetting);
            }
            else
            {
                mailInformation.MailPassword = !string.IsNullOrEmpty(mailInformation.MailPassword)
                    ? StringEncryptor.Encrypt(mailInformation.MailPassword, "ENCRYPTION_KEY_PLACEHOLDER")
                    : JsonConvert
                        .DeserializeObject<MailInformation>(oldMailInformationSetting.Value)
                        .MailPassword;
                oldMailInformationSetting.Value = JsonConvert.SerializeObject(mailInformation);
            }

            MailSender.SetDefaults(
                mailInformation.MailServer,
                mailInformation.MailAddress,
                StringEncryptor.Decrypt(mailInformation.MailPassword, "ENCRYPTION_KEY_PLACEHOLDER"),
                mailInformation.MailAddress,
                mailInformation.Ssl,
                mailInformation.Port
            );

            await _context.SaveChangesAsync();

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            await _context.CreateAuditLogAsync(auditLog, user);

            return Ok();
        }

        [HttpPost]
        [Route("setProxySettings")]
        public async Task<IActionResult> SetProxySettings(
            [FromBody] ProxyInformation proxyInformation
        )
        {
            var auditLog = new AuditLog
            {
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Setting,
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            }

            UserHelper.CheckUserPermission(
                _context,
                user,
                PageId.Settings,
                PageId.Undefined,
                auditLog
            );

            var oldMailInformationSetting = _context.Settings.FirstOrDefault(x =>
                x.Key == "ProxyInformation"
            );
            if (oldMailInformationSetting == null)
            {
                if (!string.IsNullOrEmpty(proxyInformation.Password))
                {
                    proxyInformation.Password = StringEncryptor.Encrypt(
                        proxyInformation.Password,
                        "ENCRYPTION_KEY_PLACEHOLDER"
                    );
                }

                oldMailInformationSetting = new Setting
                {
                    Key = "ProxyInformation",
                    Value = JsonConvert.SerializeObject(proxyInformation),
                };
                await _context.Settings.AddAsync(oldMailInformationSetting);
            }
            else
            {
                proxyInformation.Password = !string.IsNullOrEmpty(proxyInformation.Password)
                    ? StringEncryptor.Encrypt(proxyInformation.Password, "ENCRYPTION_KEY_PLACEHOLDER")
                    : string.Empty;

                oldMailInformationSetting.Value = JsonConvert.SerializeObject(proxyInformation);
            }

            await _context.SaveChangesAsync();

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.AuditLogActionType = proxyInformation.UseProxy
                ? AuditLogActionType.ProxyModify
                : AuditLogActionType.ProxyClose;

            await _context.CreateAuditLogAsync(auditLog, user);

            return Ok();
        }

        [HttpPost]
        [Route("setBlockedIpListSettings")]
        public async Task<IActionResult> SetBlockedIpListSettings(
            [FromBody] BlockedIpAddressesDto blockedIpAddressesDto
        )
        {
            var auditLog = new AuditLog()
            {
                AuditLogActionType = AuditLogActionType.IPBlockDetail,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Setting,
            };

            var currentUser = await this.FindAuthenticatedUserAsync(_context);

            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, currentUser);
            }

            UserHelper.CheckUserPermission(
                _context,
                currentUser,
                PageId.Settings,
                PageId.Undefined,
                auditLog
            );

            var clientIp = this.GetClientIp();

            var serverRemoteIPAddress = this.GetServerRemoteIPAddress();

            var isLocalIp = IPHelper.IsLocalIp(blockedIpAddressesDto.IpAddress);

            var existingIp = _context.BlockedIpAddresses.Where(x =>
                x.IpAddress == blockedIpAddressesDto.IpAddress
            );

            List<string> usedIps = new();

            var users = _context.Users.Where(x =>
                !string.IsNullOrEmpty(x.PermittedIpAddresses)
                && !string.Equals(x.Name, GeneralVariables.DefaultRemoteAdmin)
            );

            if (users.Count() > 0)
            {
                foreach (var u in users)
                {
                    var permittedIps = u.PermittedIpAddresses.Split(";");
                    usedIps.AddRange(permittedIps);
                }
            }

            var isUsed = usedIps.Contains(blockedIpAddressesDto.IpAddress);

            if (usedIps.Count() <= 1 & isUsed)
            {
                return BadRequest(BlockIpErrorType.CannotBlockIp);
            }

            if (isUsed && usedIps.Count() > 1)
            {
                return Ok(BlockIpErrorType.PermissionIpInfo);
            }

            if (
                isLocalIp
                || (!string.IsNullOrEmpty(clientIp) && clientIp == blockedIpAddressesDto.IpAddress)
                || (
                    !string.IsNullOrEmpty(clientIp)
                    && serverRemoteIPAddress == blockedIpAddressesDto.IpAddress
                )
            )
            {
                return BadRequest(BlockIpErrorType.OwnIp);
            }

            if (
                string.IsNullOrEmpty(clientIp)
                && serverRemoteIPAddress == blockedIpAddressesDto.IpAddress
            )
            {
                return BadRequest(BlockIpErrorType.ServerIp);
            }

            if (existingIp.Any())
            {
                return BadRequest(BlockIpErrorType.PreviouslyEntered);
            }

            var blockedIpAddress = new BlockedIpAddress
            {
                Id = Guid.NewGuid(),
                IpAddress = blockedIpAddressesDto.IpAddress,
                BlockTime = DateTime.UtcNow,
                Description = blockedIpAddressesDto.Description,
            };

            await _context.BlockedIpAddresses.AddAsync(blockedIpAddress);

            foreach (var u in users)
            {
                string[] permittedIps = u.PermittedIpAddresses.Split(";");
                string[] filteredIps = permittedIps
                    .Where(x => x != blockedIpAddressesDto.IpAddress)
                    .ToArray();
                u.PermittedIpAddresses = string.Join(";", filteredIps);
            }

            await _context.SaveChangesAsync();

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = blockedIpAddressesDto.IpAddress;
            await _context.CreateAuditLogAsync(auditLog, currentUser);

            return Ok();
        }

        [HttpGet("{ipAddress}/checkBlockedIpAddress")]
        public async Task<IActionResult> CheckBlockedIpAddress(string ipAddress)
        {
            var isExist = await _context.BlockedIpAddresses.FirstOrDefaultAsync(x =>
                x.IpAddress == ipAddress
            );
            if (isExist is not null)
            {
                return Ok(true);
            }

            return Ok(false);
        }

        [HttpPost]
        [Route("blockedPermissionIp")]
        public async Task<IActionResult> BlockedPermissionIp(
            [FromBody] BlockedIpAddressesDto blockedIpAddressesDto
        )
        {
            var auditLog = new AuditLog()
            {
                AuditLogActionType = AuditLogActionType.IPBlockDetail,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Setting,
            };

            var currentUser = await this.FindAuthenticatedUserAsync(_context);

            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, currentUser);
            }

            UserHelper.CheckUserPermission(
                _context,
                currentUser,
                PageId.Settings,
                PageId.Undefined,
                auditLog
            );

            var users = _context.Users.Where(x =>
                !string.IsNullOrEmpty(x.PermittedIpAddresses)
                && !string.Equals(x.Name, GeneralVariables.DefaultRemoteAdmin)
            );

            var blockedIpAddress = new BlockedIpAddress
            {
                Id = Guid.NewGuid(),
                IpAddress = blockedIpAddressesDto.IpAddress,
                BlockTime = DateTime.UtcNow,
                Description = blockedIpAddressesDto.Description,
            };

            await _context.BlockedIpAddresses.AddAsync(blockedIpAddress);

            foreach (var u in users)
            {
                string[] permittedIps = u.PermittedIpAddresses.Split(";");
                string[] filteredIps = permittedIps
                    .Where(x => x != blockedIpAddressesDto.IpAddress)
                    .ToArray();
                u.PermittedIpAddresses = string.Join(";", filteredIps);
            }

            await _context.SaveChangesAsync();

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = blockedIpAddressesDto.IpAddress;
            await _context.CreateAuditLogAsync(auditLog, currentUser);

            return Ok();
        }

        [HttpDelete("{id}/removeBlockIpAddress")]
        public async Task<IActionResult> UnblockIpAddress(Guid id)
        {
            var auditLog = new AuditLog()
            {
                AuditLogActionType = AuditLogActionType.IPUnbloking,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Setting,
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(
                _context,
                user,
                PageId.Users,
                PageId.Undefined,
                auditLog
            );

            var helperResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(helperResponse.Message))
            {
                return BadRequest(helperResponse.Message);
            }

            var isPermitted = helperResponse.IsAdmin && helperResponse.IsPermitted;

            BlockedIpAddress blockedIpAddress;

            if (isPermitted)
            {
                blockedIpAddress = await _context.BlockedIpAddresses.FirstOrDefaultAsync(x =>
                    x.Id == id
                );
            }
            else
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);

                return BadRequest();
            }

            if (blockedIpAddress == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);

                return NotFound();
            }

            _context.BlockedIpAddresses.Remove(blockedIpAddress);

            await _context.SaveChangesAsync();

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.AuditLogActionType = AuditLogActionType.IPUnbloking;
            auditLog.Details = blockedIpAddress.IpAddress;

            await _context.CreateAuditLogAsync(auditLog, user);

            return Ok();
        }

        [HttpDelete]
        [Route("{id}/removeUserRestriction")]
        public async Task<IActionResult> RemoveUserRestriction(Guid id)
        {
            var auditLog = new AuditLog()
            {
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.User,
            };

            var currentUser = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(
                _context,
                currentUser,
                PageId.Users,
                PageId.Undefined,
                auditLog
            );

            var user = await _context.Users.FindAsync(id);
            if (user == null)
            {
                return NotFound(new { Message = "User not found" });
            }

            user.LoginUserRestriction = null;
            _context.Users.Update(user);
            await _context.SaveChangesAsync();

            await SessionHelper.TerminateUserSessionsAsync(user.Id, _hub);

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = user.Name ?? "";
            auditLog.AuditLogActionType = AuditLogActionType.LoginUserRestrictionSettingsRemoved;

            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return Ok(new { Message = "User restriction removed successfully" });
        }

        [HttpPut]
        [Route("{userId:guid}/{status:bool}/setRestrictedUserStatus")]
        public async Task<IActionResult> SetRestrictedUserStatus(Guid userId, bool status)
        {
            var auditLog = new AuditLog()
            {
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.User,
            };

            var currentUser = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(
                _context,
                currentUser,
                PageId.Users,
                PageId.Undefined,
                auditLog
            );

            var user = await _context.Users.FindAsync(userId);
            if (user == null)
            {
                return NotFound(new { Message = "User not found" });
            }

            if (string.IsNullOrEmpty(user.LoginUserRestriction))
            {
                return BadRequest(new { Message = "LoginUserRestriction is null or empty" });
            }

            var loginRestriction = JsonConvert.DeserializeObject<LoginUserRestrictionDto>(
                user.LoginUserRestriction
            );
            loginRestriction.IsLoginRestrictionEnable = status;

            user.LoginUserRestriction = JsonConvert.SerializeObject(loginRestriction);
            _context.Users.Update(user);
            await _context.SaveChangesAsync();

            await SessionHelper.TerminateUserSessionsAsync(user.Id, _hub);

            string days = TimeRangeHelper.GetDayNumbersFromSumOfDayIds(
                loginRestriction.SumOfDayIds
            );
            string hours = TimeRangeHelper.GetTimeRangeString(
                loginRestriction.StartHour,
                loginRestriction.StartMinute,
                loginRestriction.EndHour,
                loginRestriction.EndMinute,
                loginRestriction.IsAllDay
            );

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details =
                $"{user.Name}|{loginRestriction.IsLoginRestrictionEnable}|{days}|{loginRestriction.IsAllDay}|{hours}";
            auditLog.AuditLogActionType = AuditLogActionType.LoginUserRestrictionSettingsModify;
            await _context.CreateAuditLogAsync(auditLog, currentUser);

            return Ok(new { Message = "User restriction status updated successfully" });
        }

        [HttpGet]
        [Route("getMailSettings")]
        public async Task<IActionResult> GetMailSettings()
        {
            var setting = await _context.Settings.FirstOrDefaultAsync(x =>
                x.Key == "MailInformation"
            );
            if (setting is null)
                return NotFound();

            var mailSettings = JsonConvert.DeserializeObject<MailInformation>(setting.Value);
            if (mailSettings is null)
                return BadRequest();

            mailSettings.MailPassword = "";
            return Ok(mailSettings);
        }
    }
}
