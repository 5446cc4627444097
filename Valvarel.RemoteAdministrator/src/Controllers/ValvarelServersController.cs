/*
 * Provides authenticated, rate-limited HTTP endpoints to create, read, update and delete server
 * records of several kinds (database, cloud database, update, LDAP, log) and remote admin records.
 * It also provides endpoints that probe whether those servers can be reached. Write actions follow
 * one sequence: build an AuditLog, resolve the current user, validate model state, check page
 * permission and admin status, then save and write the audit entry with Information or Error
 * severity. Non-admins are limited to records they created, and some server types are admin-only.
 * ValvarelServerExists holds the per-type duplicate rule shared by both server edits, and
 * SendRemoteAdminAddressToUpdateServer pushes this host's addresses to an update server after a
 * save.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Common.Security;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

#nullable enable
#pragma warning disable 1591

namespace Valvarel.RemoteAdministrator.Controllers
{
    /// <summary>
    /// Every action needs an authenticated user unless it is marked AllowAnonymous. All actions
    /// share the "default" rate limit policy, and IgnoreApi keeps these routes out of generated API
    /// descriptions.
    /// </summary>
    [Authorize]
    [Route("api/ValvarelServers")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public class ValvarelServersController : Controller
    {
        #region Private Fields

        /// <summary>
        /// Database context for every read and write here. Add, Remove and property changes are
        /// only persisted when SaveChangesAsync or SaveChanges runs.
        /// </summary>
        private readonly ValvarelDbContext _context;
        private readonly IMapper _mapper;
        /// <summary>
        /// Turns an invalid ModelState into the response returned to the client, using the AuditLog
        /// and user passed with it.
        /// </summary>
        private readonly HandleExceededInputControlHelper _inputControlHelper;

        #endregion

        #region Constructors

        /// <summary>
        /// All three dependencies come from the constructor and are kept for the controller's
        /// lifetime.
        /// </summary>
        public ValvarelServersController(ValvarelDbContext context, IMapper mapper, HandleExceededInputControlHelper inputControlHelper)
        {
            _context = context;
            _mapper = mapper;
            _inputControlHelper = inputControlHelper;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns one server as a DTO. The order is: permission check, model state, lookup (404 if
        /// missing), then the ownership check for non-admins (401).
        /// </summary>
        [HttpGet("{id}")]
        public async Task<IActionResult> GetValvarelServer([FromRoute] Guid id)
        {
            User currentUser = await this.FindAuthenticatedUserAsync(_context);
            // Read actions pass PageId.ValvarelServers as the last page argument, and write
            // actions pass it as the first. The return value is not used here.
            UserHelper.CheckUserPermission(_context, currentUser, PageId.Undefined, PageId.ValvarelServers);
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // SingleOrDefaultAsync throws if more than one row matches, so this relies on Id
            // identifying a single row.
            ValvarelServer? valvarelServer = await _context.ValvarelServers.SingleOrDefaultAsync(m => m.Id == id);
            if (valvarelServer == null)
            {
                return NotFound();
            }
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, currentUser.Id);
            // Admins can read any server; everyone else only servers whose CreatedByUserId is
            // their own id.
            if (!checkUserAdminResponse.IsAdmin)
            {
                if (valvarelServer.CreatedByUserId != currentUser.Id)
                {
                    return Unauthorized();
                }
            }
            // AutoMapper decides which entity fields reach the client, including whether the
            // stored encrypted Password is copied.
            ValvarelServerDto dto = _mapper.Map<ValvarelServerDto>(valvarelServer);
            return Ok(dto);
        }

        /// <summary>
        /// Creates a server of the posted type, copying only the fields that belong to that type,
        /// and notifies an update server once the row is saved.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] ValvarelServerDto value)
        {
            // The log is built before anything else so each rejection path below can record it
            // with Error severity.
            AuditLog auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Create,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.ValvarelServer
            };
            User currentUser = await this.FindAuthenticatedUserAsync(_context);
            if (!ModelState.IsValid)
            {
                // Invalid input is handed to the helper, which owns both the response and any
                // logging for that case.
                IActionResult response = await _inputControlHelper.HandleAsync(ModelState, auditLog, currentUser);
                return response;
            }
            UserHelper.CheckUserPermission(_context, currentUser, PageId.ValvarelServers, PageId.Undefined, auditLog);
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, currentUser.Id);
            if (!checkUserAdminResponse.IsAdmin)
            {
                // Non-admins may not create DatabaseServer or LogServer entries; this is logged
                // and answered with 401. The Put check also covers CloudDatabaseServer.
                if (value.Type == ValvarelServerType.DatabaseServer || value.Type == ValvarelServerType.LogServer)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLog, currentUser);
                    return Unauthorized();
                }
            }
            // Common fields are copied for every type. The null-conditional on currentUser makes
            // CreatedByUserId null rather than throwing if no user was resolved.
            ValvarelServer entry = new ValvarelServer()
            {
                Name = value.Name,
                Description = value.Description,
                Type = value.Type,
                Port = value.Port,
                CreatedByUserId = currentUser?.Id
            };
            // The duplicate check excludes only entry.Id. Because entry is not yet saved, any
            // existing row that matches the type's key fields counts. Example: an UpdateServer
            // with Host "h" exists, so posting another with Host "h" gives 400 "AlreadyExists".
            if (ValvarelServerExists(entry.Id, value))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return BadRequest("AlreadyExists");
            }
            // Each case copies the type-specific fields onto entry. RemoteAdmin and unlisted types
            // keep only the common fields set above.
            switch (value.Type)
            {
                case ValvarelServerType.DatabaseServer:
                    entry.AuthenticationType = value.AuthenticationType;
                    entry.DatabaseServerName = value.DatabaseServerName;
                    entry.DatabaseName = value.DatabaseName;
                    // An empty or null password is stored as null instead of being encrypted. The
                    // same rule applies to CloudDatabaseServer below.
                    entry.Password = string.IsNullOrEmpty(value.Password) ? null : StringEncryptor.Encrypt(value.Password, "ENCRYPTION_KEY_PLACEHOLDER");
                    entry.UserName = value.UserName;
                    entry.UseSsl = value.UseSsl;
                    break;
                case ValvarelServerType.UpdateServer:
                    entry.Host = value.Host;
                    break;
                case ValvarelServerType.LDAPServer:
                    entry.Host = value.Host;
                    // Unlike the database cases, the LDAP password goes to Encrypt with no empty
                    // check.
                    entry.Password = StringEncryptor.Encrypt(value.Password, "ENCRYPTION_KEY_PLACEHOLDER");
                    entry.UseSsl = value.UseSsl;
                    entry.UserName = value.UserName;
                    entry.UpdateServerId = value.UpdateServerId;
                    break;
                case ValvarelServerType.LogServer:
                    // Only one LogServer may exist at all, whatever its host. A second one is
                    // rejected before any fields are copied.
                    ValvarelServer? syslog = await _context.ValvarelServers.Where(x => x.Type == ValvarelServerType.LogServer).FirstOrDefaultAsync();
                    if (syslog != null)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                        await _context.CreateAuditLogAsync(auditLog, currentUser);
                        return BadRequest("AlreadyExists");
                    }
                    entry.Host = value.Host;
                    entry.SyslogFormatType = value.SyslogFormatType;
                    entry.SyslogTransportType = value.SyslogTransportType;
                    entry.Port = value.Port;
                    entry.ExportLogsToSyslog = value.ExportLogsToSyslog;
                    entry.LogsFormatType = value.LogsFormatType;
                    entry.SeverityType = value.SeverityType;
                    entry.SyslogAuthenticationToken = value.SyslogAuthenticationToken;
                    // Builds the log source identifier as "CMRA-" plus the UTC time to the
                    // millisecond (17 digits) and stores it as a setting. Put later reads this
                    // identifier back by the same key.
                    SettingEntryDto syslogSourceIdentifller = new SettingEntryDto { Key = "SyslogLogSourceIdentifler", Value = "CMRA-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") };
                    // The setting is written here, before the syslog config check and before the
                    // server row is saved.
                    await new SettingsHelper().InternalPost(_context, syslogSourceIdentifller);
                    // CreateDsmEditor runs only when a token was supplied. A non-empty string it
                    // returns is taken as an error message and sent back as a 400; an empty string
                    // means the config step passed.
                    string? syslogValue = string.IsNullOrEmpty(entry.SyslogAuthenticationToken) ? string.Empty : SyslogConfigHelper.CreateDsmEditor(entry, syslogSourceIdentifller.Value, false);
                    if (!string.IsNullOrEmpty(syslogValue))
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                        await _context.CreateAuditLogAsync(auditLog, currentUser);
                        return BadRequest(syslogValue);
                    }
                    break;
                case ValvarelServerType.CloudDatabaseServer:
                    entry.AuthenticationType = value.AuthenticationType;
                    entry.DatabaseServerName = value.DatabaseServerName;
                    entry.DatabaseName = value.DatabaseName;
                    entry.Password = string.IsNullOrEmpty(value.Password) ? null : StringEncryptor.Encrypt(value.Password, "ENCRYPTION_KEY_PLACEHOLDER");
                    entry.UserName = value.UserName;
                    entry.UseSsl = value.UseSsl;
                    entry.Host = value.Host;
                    entry.Port = value.Port;
                    break;
                case ValvarelServerType.RemoteAdmin:
                default:
                    break;
            }
            // The row is saved before the update server is contacted, so a failed notification
            // cannot undo the create.
            await _context.ValvarelServers.AddAsync(entry);
            await _context.SaveChangesAsync();
            if (value.Type == ValvarelServerType.UpdateServer)
            {
                // The boolean result is discarded, so the response is Ok whether or not the update
                // server accepted the addresses.
                _ = await SendRemoteAdminAddressToUpdateServer(value.Host, currentUser?.Culture);
            }
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            // Successful creates log the new server's Name as Details.
            auditLog.Details = entry.Name;
            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return Ok();
        }

        /// <summary>
        /// Updates a server in place. Common fields are always overwritten, syslog fields only for
        /// LogServer, and LDAP scheduling fields only for LDAPServer.
        /// </summary>
        [HttpPut("{id}")]
        public async Task<IActionResult> Put(Guid id, [FromBody] ValvarelServerDto value)
        {
            AuditLog auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Modify,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.ValvarelServer
            };
            User currentUser = await this.FindAuthenticatedUserAsync(_context);
            if (!ModelState.IsValid)
            {
                IActionResult responseId = await _inputControlHelper.HandleAsync(ModelState, auditLog, currentUser);
                return responseId;
            }
            UserHelper.CheckUserPermission(_context, currentUser, PageId.ValvarelServers, PageId.Undefined, auditLog);
            // Admin status is resolved before the entry is loaded because the authorization check
            // below needs both values.
            UserHelperResponse checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, currentUser.Id);
            var entry = await _context.ValvarelServers.FirstOrDefaultAsync(x => x.Id == id);
            if (entry == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                // A missing id is logged as an Error and answered with 404.
                return NotFound();
            }
            if (!checkUserAdminResponse.IsAdmin)
            {
                // Non-admins are rejected if the incoming Type is DatabaseServer, LogServer or
                // CloudDatabaseServer, or if they did not create the stored entry. The type test
                // uses value.Type, not the stored type.
                if (value.Type == ValvarelServerType.DatabaseServer || value.Type == ValvarelServerType.LogServer || value.Type == ValvarelServerType.CloudDatabaseServer || entry.CreatedByUserId != currentUser.Id)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLog, currentUser);
                    return Unauthorized();
                }
            }
            // Passing the route id excludes this record from the duplicate search, so saving a
            // server with its current key fields is allowed.
            if (ValvarelServerExists(id, value))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return BadRequest("AlreadyExists");
            }
            // The old name is kept for the audit Details written after the save.
            string oldName = entry.Name;
            entry.UseSsl = value.UseSsl;
            // An empty password in the request keeps the existing encrypted value, so the client
            // can leave the field blank to keep the current password.
            entry.Password = string.IsNullOrEmpty(value.Password) ? entry.Password : StringEncryptor.Encrypt(value.Password, "ENCRYPTION_KEY_PLACEHOLDER");
            entry.Description = value.Description;
            entry.Name = value.Name;
            // Type is taken from the request, so a record can change type. The LogServer branch
            // below tests the new type.
            entry.Type = value.Type;
            entry.Port = value.Port;
            entry.UserName = value.UserName;
            entry.AuthenticationType = value.AuthenticationType;
            // Details starts with the database name from before the update and has
            // "oldName|newName" appended on success. Example: DatabaseName "Db1", name "A" renamed
            // to "B" gives "Db1A|B".
            auditLog.Details = entry.DatabaseName;
            entry.DatabaseName = value.DatabaseName;
            entry.DatabaseServerName = value.DatabaseServerName;
            bool isChanged = false;
            // Compares stored values with the request before Host and the syslog fields are
            // overwritten. The result tells CreateDsmEditor whether connection-relevant syslog
            // settings changed.
            if (entry.SyslogFormatType != value.SyslogFormatType || entry.SyslogTransportType != value.SyslogTransportType || entry.SyslogAuthenticationToken != value.SyslogAuthenticationToken || entry.Host != value.Host || entry.LogsFormatType != value.LogsFormatType)
            {
                isChanged = true;
            }
            entry.Host = value.Host;
            if (entry.Type == ValvarelServerType.LogServer)
            {
                entry.SyslogFormatType = value.SyslogFormatType;
                entry.SyslogTransportType = value.SyslogTransportType;
                entry.Port = value.Port;
                entry.ExportLogsToSyslog = value.ExportLogsToSyslog;
                entry.LogsFormatType = value.LogsFormatType;
                entry.SeverityType = value.SeverityType;
                string syslogValue = string.Empty;
                entry.SyslogAuthenticationToken = value.SyslogAuthenticationToken;
                // The syslog config step runs only when a token is present and exporting is
                // enabled. Otherwise syslogValue stays empty and the update goes ahead.
                if (!string.IsNullOrEmpty(entry.SyslogAuthenticationToken) && entry.ExportLogsToSyslog)
                {
                    // Reads back the identifier that Post stored. If no such setting exists, null
                    // is passed.
                    syslogValue = SyslogConfigHelper.CreateDsmEditor(entry, _context.Settings.FirstOrDefault(x => x.Key == "SyslogLogSourceIdentifler")?.Value, isChanged);
                }
                // A non-empty message means the config step failed. The request then returns
                // before SaveChangesAsync, so none of the tracked changes above are saved.
                if (!string.IsNullOrEmpty(syslogValue))
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLog, currentUser);
                    return BadRequest(syslogValue);
                }
            }
            // These LDAP scheduling fields are only written on update; Post does not copy them.
            if (value.Type == ValvarelServerType.LDAPServer)
            {
                entry.IsAutoIntegration = value.IsAutoIntegration;
                entry.IsInstallAppsOnNewDevices = value.IsInstallAppsOnNewDevices;
                entry.HourValue = value.HourValue;
                entry.UpdateServerId = value.UpdateServerId;
            }
            // One save persists every field change made above.
            await _context.SaveChangesAsync();

            if (value.Type == ValvarelServerType.UpdateServer)
            {
                _ = await SendRemoteAdminAddressToUpdateServer(value.Host, currentUser?.Culture);
            }
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            // Appends to whatever Details already holds (the old DatabaseName), so the separator
            // comes right after it.
            auditLog.Details += oldName + "|" + entry.Name;
            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return NoContent();
        }

        /// <summary>
        /// Deletes a server. For LDAP and cloud database servers it first removes the data that
        /// depends on it, then removes the row itself and logs its name.
        /// </summary>
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteValvarelServer([FromRoute] Guid id)
        {
            AuditLog auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Delete,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.ValvarelServer
            };
            // Declared nullable, but currentUser.Id is read later without a null check.
            User? currentUser = await this.FindAuthenticatedUserAsync(_context);
            // The permission check runs before model state here, the reverse of Post and Put.
            UserHelper.CheckUserPermission(_context, currentUser, PageId.ValvarelServers, PageId.Undefined, auditLog);
            if (!ModelState.IsValid)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return BadRequest(ModelState);
            }
            ValvarelServer? valvarelServer = await _context.ValvarelServers.SingleOrDefaultAsync(m => m.Id == id);
            if (valvarelServer == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return NotFound();
            }
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, currentUser.Id);
            if (!checkUserAdminResponse.IsAdmin)
            {
                if (valvarelServer.CreatedByUserId != currentUser.Id)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLog, currentUser);
                    return Unauthorized();
                }
            }
            // The update server whose Host equals the built-in update URL cannot be deleted. The
            // request gets 404, and no audit entry is written.
            if (valvarelServer.Type == ValvarelServerType.UpdateServer && valvarelServer.Host == ValvarelWebHost.GetUpdateUrl())
            {
                return NotFound();
            }
            if (valvarelServer.Type == ValvarelServerType.LDAPServer)
            {
                // Loads the top-level groups imported from this LDAP server, with their children
                // and the children's devices.
                List<Group> groups = _context.Groups.Include(x => x.Children).ThenInclude(x => x.Devices).Where(x => x.ValvarelServerId == valvarelServer.Id).ToList();
                IQueryable<Device> devices = _context.Devices.AsNoTracking();
                List<Device>? tempDevices = null;
                foreach (Group? group in groups)
                {
                    // For each group: collect descendant ids, load those groups, gather the
                    // group's devices, then delete the group tree. The devices are read before
                    // DeleteRecursively runs.
                    Queue<Guid?> groupIdList = await GroupHelper.GetChildren(_context, group.Id);
                    List<Guid?> groupIds = groupIdList.ToList();
                    List<Group> children = _context.Groups.Where(x => groupIds.Any(g => g == x.Id)).ToList();
                    IQueryable<Device> groupDevices = await DevicesHelper.CheckGroupDevice(_context, devices, group.Id);
                    List<Device> deviceList = groupDevices.ToList();
                    // tempDevices collects devices across all groups. Concat keeps duplicates, so
                    // a device found under two groups is queued twice.
                    if (tempDevices == null)
                    {
                        tempDevices = deviceList.ToList();
                    }
                    else
                    {
                        tempDevices = tempDevices.Concat(deviceList).ToList();
                    }
                    await GroupHelper.DeleteRecursively(_context, group, children, this.GetRemoteIpAddressInt(), currentUser);
                }
                if (tempDevices != null)
                {
                    // Each collected device id is queued for removal only after all group trees
                    // have been processed.
                    tempDevices.ForEach(eachDevice => RemoveDevicesHelper.Enqueue(eachDevice.Id));
                }
                // Removes the users tied to this LDAP server. If that fails, the request ends with
                // 400, no audit entry, and the server row is not removed.
                bool isSucceeded = await LdapHelper.DeleteUsersWithLdapServerId(_context, id, null);
                if (!isSucceeded)
                {
                    return BadRequest();
                }
                
                bool scheduledTaskFound = false;
                // Scheduled LDAP user sync tasks store their target server inside a JSON string,
                // so each one is deserialized to find the tasks that point at this server.
                List<ScheduledTaskProperty>? scheduledTaskProperties = await _context.ScheduledTaskProperties.Include(x => x.ScheduledTask).Where(x => x.ServerTaskType == ServerTaskType.LDAPUserSync).ToListAsync();
                foreach (ScheduledTaskProperty? scheduledTaskProperty in scheduledTaskProperties)
                {
                    if (string.IsNullOrEmpty(scheduledTaskProperty.ServerTaskPropertyJson))
                        continue;

                    // Malformed JSON is caught per property, so the loop continues with the next
                    // task. The localized exception message is computed but not used.
                    try
                    {
                        LdapUserDto? ldapUserDto = JsonConvert.DeserializeObject<LdapUserDto>(scheduledTaskProperty.ServerTaskPropertyJson);
                        if (ldapUserDto == null || ldapUserDto.ValvarelServerId != id)
                            continue;

                        scheduledTaskFound = true;
                        ScheduledTask? scheduledTask = scheduledTaskProperty.ScheduledTask;
                        // Removes the matched task together with its property, device and group
                        // rows.
                        _context.ScheduledTaskProperties.RemoveRange(scheduledTask.ScheduledTaskProperties);
                        _context.ScheduledDevices.RemoveRange(scheduledTask.ScheduledDevices);
                        _context.ScheduledGroups.RemoveRange(scheduledTask.ScheduledGroups);
                        _context.ScheduledTasks.Remove(scheduledTask);
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.GetExceptionMessage(ex, weltaRel.ExceptionHandler.Models.Language.Turkish);
                    }
                }
                // These removals are saved only if at least one matching task was found.
                if (scheduledTaskFound)
                {
                    await _context.SaveChangesAsync();
                }
            }
            // A cloud database server may be listed in a policy's comma-separated LogServers
            // property. Its id is removed from each list, or the whole policy is removed when it
            // was the only entry.
            if (valvarelServer.Type == ValvarelServerType.CloudDatabaseServer)
            {
                IQueryable<PolicyProperty> logServers = _context.PolicyProperties.Where(x => x.Name == PolicyPropertyEnum.LogServers.ToString());
                List<Guid> policyIds = new List<Guid>();
                foreach (PolicyProperty logServer in logServers)
                {
                    List<string> values = logServer.Value.Split(',').ToList();
                    if (values.Contains(valvarelServer.Id.ToString()))
                    {
                        // Example: "a,b" with b being deleted becomes "a". A value of just "b" is
                        // left as is, and its policy id is queued for removal.
                        if (values.Count() > 1)
                        {
                            values.Remove(valvarelServer.Id.ToString());
                        }
                        else
                        {
                            policyIds.Add(logServer.PolicyId);
                        }
                    }

                    // The joined value is assigned for every LogServers property, changed or not.
                    // Tracked entities with unchanged values are not written by the save.
                    logServer.Value = string.Join(',', values);
                }
                // policyIds is used as a Contains list when EF translates this query.
                IQueryable<Policy> removedPolicies = _context.Policies.Where(x => policyIds.Contains(x.Id));
                _context.Policies.RemoveRange(removedPolicies);
                await _context.SaveChangesAsync();
            }
            // The server row is removed last, after its dependent data.
            _context.ValvarelServers.Remove(valvarelServer);
            await _context.SaveChangesAsync();
            auditLog.Details = valvarelServer.Name;
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return Ok(true);
        }

        /// <summary>
        /// Tests the LDAP connection described in the body. Both success and failure are reported
        /// as 200 with an IsSuceeded flag and a message.
        /// </summary>
        [HttpPost]
        [Route("checkLdapConnection")]
        public async Task<IActionResult> TestLdapConnection([FromBody] ValvarelServerDto valvarelServerDto)
        {
            User user = await this.FindAuthenticatedUserAsync(_context);
            // This log has only HostAddress set and is used only if the input-control helper
            // handles invalid model state.
            var log = new AuditLog
            {
                HostAddress = this.GetRemoteIpAddressInt()
            };
            if (!ModelState.IsValid)
            {
                IActionResult response = await _inputControlHelper.HandleAsync(ModelState, log, user);
                return response;
            }
            UserHelper.CheckUserPermission(_context, user, PageId.ValvarelServers, PageId.Undefined);

            try
            {
                // user?.Culture tolerates a null user here, but the catch block reads user.Culture
                // directly.
                HelperResponse data = await LdapHelper.CheckLdapConnection(valvarelServerDto, user?.Culture);
                return Ok(new { IsSuceeded = data.Result, Message = data.Message });
            }
            catch (Exception ex)
            {
                // Exceptions become a 200 response with a message localized from the user's
                // culture.
                return Ok(new { IsSuceeded = false, Message = ExceptionHandler.GetExceptionMessage(ex, user.Culture.GetLanguageEnum()) });
            }
        }

        /// <summary>
        /// Builds a SQL Server connection string from the body and runs a small query to show that
        /// the database can be reached and holds a Users table with Guid ids.
        /// </summary>
        [HttpPost]
        [Route("checkSqlServerConnection")]
        public async Task<IActionResult> TestSqlServerConnection([FromBody] ValvarelServerDto value)
        {
            User user = await this.FindAuthenticatedUserAsync(_context);
            var log = new AuditLog
            {
                HostAddress = this.GetRemoteIpAddressInt()
            };
            if (!ModelState.IsValid)
            {
                IActionResult responseId = await _inputControlHelper.HandleAsync(ModelState, log, user);
                return responseId;
            }
            UserHelper.CheckUserPermission(_context, user, PageId.ValvarelServers, PageId.Undefined);
            if (value == null)
            {
                // The message is picked by whether Culture equals "en"; any other culture gets the
                // second text.
                return Ok(new { IsSuceeded = false, Message = user.Culture == "en" ? "The entered information is missing or incorrect" : "Girilen bilgiler eksik veya hatalı" });
            }
            bool isSucceeded = true;
            try
            {
                string connectionString;
                switch (value.AuthenticationType)
                {
                    case DatabaseAuthenticationType.Windows:
                        // Windows authentication is reported as successful without connecting.
                        return Ok(new { IsSuceeded = true, Message = "" });
                    case DatabaseAuthenticationType.CustomAuthentication:
                        // CustomAuthentication connects with integrated security and uses no user
                        // name or password from the body.
                        connectionString = new SqlConnectionStringBuilder
                        {
                            DataSource = value.DatabaseServerName ?? string.Empty,
                            InitialCatalog = value.DatabaseName ?? string.Empty,
                            IntegratedSecurity = true,
                            MultipleActiveResultSets = true
                        }.ConnectionString;
                        break;
                    case DatabaseAuthenticationType.SQL:
                        string? password = value.Password;
                        // When an existing record is tested without retyping the password, the
                        // stored password is decrypted. This happens only if the server name
                        // (case-insensitive) and port are unchanged. Example: stored "DB01"/1433,
                        // request "db01"/1433 with an empty password reuses the stored one; port
                        // 1434 does not.
                        if (value.Id != Guid.Empty && string.IsNullOrEmpty(password))
                        {
                            ValvarelServer? hub = await _context.ValvarelServers.FirstOrDefaultAsync(x => x.Id == value.Id);
                            if (hub != null
                                && string.Equals(hub.DatabaseServerName, value.DatabaseServerName, StringComparison.OrdinalIgnoreCase)
                                && hub.Port == value.Port)
                            {
                                password = StringEncryptor.Decrypt(hub.Password, "ENCRYPTION_KEY_PLACEHOLDER");
                            }
                        }
                        SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder
                        {
                            InitialCatalog = value.DatabaseName ?? string.Empty,
                            UserID = value.UserName ?? string.Empty,
                            Password = password ?? string.Empty,
                            MultipleActiveResultSets = true
                        };
                        // With no port, DataSource is just the server name. With a port it becomes
                        // "name, port", for example "db01, 1433".
                        if (!value.Port.HasValue)
                        {
                            builder.DataSource = value.DatabaseServerName ?? string.Empty;
                        }
                        else
                        {
                            builder.DataSource = $"{value.DatabaseServerName}, {value.Port}";
                        }
                        connectionString = builder.ConnectionString;
                        break;
                    default:
                        // Authentication types not listed above are reported as successful without
                        // connecting.
                        return Ok(new { IsSuceeded = true, Message = "" });
                }
                SqlConnection connection = new SqlConnection(connectionString);
                // The test needs a Users table in the target database. A missing table or a failed
                // login throws, and the catch reports it.
                string testConnection = "SELECT Id FROM Users WHERE 1 = 1";
                using (connection)
                using (SqlCommand sqlCmd = new SqlCommand(testConnection, connection))
                {
                    await connection.OpenAsync().ConfigureAwait(true);
                    var id = await sqlCmd.ExecuteScalarAsync().ConfigureAwait(true);
                    var result = Guid.Empty;
                    // If the table has no rows, ExecuteScalarAsync returns null and the test
                    // counts as passed. If the first Id is not a Guid, it fails.
                    if (id != null)
                    {
                        isSucceeded = Guid.TryParse(id.ToString(), out result);
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                return Ok(new { IsSuceeded = false, Message = ExceptionHandler.GetExceptionMessage(ex, user.Culture.GetLanguageEnum()) });
            }
            return Ok(new { IsSuceeded = isSucceeded, Message = "" });
        }

        /// <summary>
        /// Asks the log server to check its own SQL connection by posting the DTO to its
        /// reachability endpoint, and reports the HTTP outcome.
        /// </summary>
        [HttpPost]
        [Route("checkLogServerConnection")]
        public async Task<IActionResult> TestLogServerConnection([FromBody] ValvarelServerDto value)
        {
            User user = await this.FindAuthenticatedUserAsync(_context);
            var log = new AuditLog
            {
                HostAddress = this.GetRemoteIpAddressInt()
            };
            if (!ModelState.IsValid)
            {
                IActionResult responseId = await _inputControlHelper.HandleAsync(ModelState, log, user);
                return responseId;
            }
            UserHelper.CheckUserPermission(_context, user, PageId.ValvarelServers, PageId.Undefined);
            HttpClientHandler httpClientHandler = new HttpClientHandler();
            if (value == null)
            {
                return Ok(new { IsSuceeded = false, Message = user.Culture == "en" ? "The entered information is missing or incorrect" : "Girilen bilgiler eksik veya hatalı" });
            }
            // The syslog token is always blanked, and credentials are blanked unless SQL
            // authentication is used, before the DTO is serialized and sent.
            value.SyslogAuthenticationToken = string.Empty;
            if (value.AuthenticationType != DatabaseAuthenticationType.SQL)
            {
                value.UserName = string.Empty;
                value.Password = string.Empty;
            }
            using (HttpClient client = new HttpClient(httpClientHandler))
            {
                try
                {
                    if (!value.Host.StartsWith("http"))
                    {
                        value.Host = "http://" + value.Host;
                    }
                    // Port is placed after a colon. If Port is null, the interpolation leaves
                    // nothing after the colon.
                    string url = $"{value.Host}:{value.Port}/api/Reachability/v1/check/log-server-with-sql";
                    var uri = new Uri(url);
                    HttpRequestMessage httpRequestMessage = new HttpRequestMessage()
                    {
                        RequestUri = uri,
                        Method = HttpMethod.Post,
                        Content = new ByteArrayContent((Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value))))
                    };
                    httpRequestMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    HttpResponseMessage result = await client.SendAsync(httpRequestMessage);
                    httpClientHandler.Dispose();
                    if (result.IsSuccessStatusCode == false)
                    {
                        // A non-success status is reported as failure with the response's reason
                        // phrase.
                        return Ok(new { IsSuceeded = false, Message = result.ReasonPhrase });
                    }
                    return Ok(new { IsSuceeded = true, Message = "" });
                }
                catch (Exception ex)
                {
                    httpClientHandler.Dispose();
                    return Ok(new { IsSuceeded = false, Message = ExceptionHandler.GetExceptionMessage(ex, user.Culture.GetLanguageEnum()) });
                }
            }
        }

        /// <summary>
        /// Checks an update server by sending a GET to its reachability endpoint. Unlike the log
        /// server test, Host is used without adding a scheme.
        /// </summary>
        [HttpPost]
        [Route("checkUpdateServerConnection")]
        public async Task<IActionResult> TestUpdateServerConnection([FromBody] ValvarelServerDto value)
        {
            User user = await this.FindAuthenticatedUserAsync(_context);
            var log = new AuditLog
            {
                HostAddress = this.GetRemoteIpAddressInt()
            };
            if (!ModelState.IsValid)
            {
                IActionResult responseId = await _inputControlHelper.HandleAsync(ModelState, log, user);
                return responseId;
            }
            UserHelper.CheckUserPermission(_context, user, PageId.ValvarelServers, PageId.Undefined);
            HttpClientHandler httpClientHandler = new HttpClientHandler();
            using (HttpClient client = new HttpClient(httpClientHandler))
            {
                try
                {
                    // value.Host is read without a null check on value, so a null body would throw
                    // inside the try and be reported as a failure.
                    string url = value.Host + "/api/Reachability/v1/check";
                    HttpResponseMessage result = await client.GetAsync(url);
                    httpClientHandler.Dispose();
                    if (result.IsSuccessStatusCode == false)
                    {
                        return Ok(new { IsSuceeded = false, Message = result.ReasonPhrase });
                    }
                    return Ok(new { IsSuceeded = true, Message = "" });
                }
                catch (Exception ex)
                {
                    httpClientHandler.Dispose();
                    return Ok(new { IsSuceeded = false, Message = ExceptionHandler.GetExceptionMessage(ex, user.Culture.GetLanguageEnum()) });
                }
            }
        }

        /// <summary>
        /// Checks that an agent service URL answers its reachability endpoint. This action uses the
        /// Settings page permission, and the message is always empty.
        /// </summary>
        [HttpPost]
        [Route("checkDatabaseServerConnection")]
        public async Task<IActionResult> CheckDatabaseServerConnection([FromBody] DatabaseServerConnectionCheckDto databaseServerConnectionCheckDto)
        {
            User user = await this.FindAuthenticatedUserAsync(_context);
            var log = new AuditLog
            {
                HostAddress = this.GetRemoteIpAddressInt()
            };
            if (!ModelState.IsValid)
            {
                IActionResult responseId = await _inputControlHelper.HandleAsync(ModelState, log, user);
                return responseId;
            }
            UserHelper.CheckUserPermission(_context, user, PageId.Settings, PageId.Undefined);
            HttpClientHandler httpClientHandler = new HttpClientHandler();
            using (HttpClient client = new HttpClient(httpClientHandler))
            {
                try
                {
                    // An empty URL fails immediately without any request.
                    if (string.IsNullOrEmpty(databaseServerConnectionCheckDto.Url))
                    {
                        return Ok(new { IsSuceeded = false, Message = "" });
                    }
                    string url = databaseServerConnectionCheckDto.Url + "/api/Reachability/v1/check/agent-service";
                    HttpResponseMessage result = await client.GetAsync(url);
                    if (result.IsSuccessStatusCode == false)
                    {
                        httpClientHandler.Dispose();
                        return Ok(new { IsSuceeded = false, Message = "" });
                    }
                    httpClientHandler.Dispose();
                    return Ok(new { IsSuceeded = true, Message = "" });
                }
                catch (Exception ex)
                {
                    httpClientHandler.Dispose();
                    // The localized message is computed but not returned; the client only gets the
                    // false flag.
                    ExceptionHandler.GetExceptionMessage(ex, user.Culture.GetLanguageEnum());
                    return Ok(new { IsSuceeded = false, Message = "" });
                }
            }
        }

        /// <summary>
        /// Probes a remote administrator URL and records the result as the Online or Offline Status
        /// of the RemoteAdmin whose Host equals that URL.
        /// </summary>
        [HttpPost]
        [Route("testRemoteAdminConnection")]
        public async Task<IActionResult> TestRemoteAdminConnection([FromBody] RemoteAdministratorConnectionCheckDto remoteAdministratorConnectionCheckDto)
        {
            User user = await this.FindAuthenticatedUserAsync(_context);
            var log = new AuditLog
            {
                HostAddress = this.GetRemoteIpAddressInt()
            };
            if (!ModelState.IsValid)
            {
                IActionResult responseId = await _inputControlHelper.HandleAsync(ModelState, log, user);
                return responseId;
            }
            UserHelper.CheckUserPermission(_context, user, PageId.Settings, PageId.Undefined);
            HttpClientHandler httpClientHandler = new HttpClientHandler();
            using (HttpClient client = new HttpClient(httpClientHandler))
            {
                // The record is looked up before the request. When no Host matches, the
                // null-conditional assignments do nothing and SaveChanges has nothing to write.
                RemoteAdmin? remoteAdmin = _context.RemoteAdmins.FirstOrDefault(x => x.Host == remoteAdministratorConnectionCheckDto.Url);
                try
                {
                    string url = remoteAdministratorConnectionCheckDto.Url + "/api/Reachability/v1/check";
                    HttpResponseMessage result = await client.GetAsync(url);
                    if (result.IsSuccessStatusCode == false)
                    {
                        httpClientHandler.Dispose();
                        remoteAdmin?.Status = ServerStatus.Offline;
                        _context.SaveChanges();
                        return Ok(new { IsSuceeded = false, Message = result.ReasonPhrase });
                    }
                    httpClientHandler.Dispose();
                    remoteAdmin?.Status = ServerStatus.Online;
                    _context.SaveChanges();
                    return Ok(new { IsSuceeded = true, Message = "" });
                }
                catch (Exception ex)
                {
                    // Any exception, such as a connection failure or a malformed URL, also marks
                    // the record Offline.
                    remoteAdmin?.Status = ServerStatus.Offline;
                    _context.SaveChanges();
                    httpClientHandler.Dispose();
                    return Ok(new { IsSuceeded = false, Message = ExceptionHandler.GetExceptionMessage(ex, user.Culture.GetLanguageEnum()) });
                }
            }
        }

        /// <summary>
        /// Checks a sandbox URL and answers with a bare boolean instead of the IsSuceeded object
        /// used by the other tests.
        /// </summary>
        [HttpPost]
        [Route("testSandboxUrl")]
        public async Task<IActionResult> TestSandboxUrl([FromBody] CustomSandboxUrlConnectionCheckDto customSandboxUrlConnectionCheckDto)
        {
            User user = await this.FindAuthenticatedUserAsync(_context);
            var log = new AuditLog
            {
                HostAddress = this.GetRemoteIpAddressInt()
            };
            if (!ModelState.IsValid)
            {
                IActionResult responseId = await _inputControlHelper.HandleAsync(ModelState, log, user);
                return responseId;
            }
            UserHelper.CheckUserPermission(_context, user, PageId.Settings, PageId.Undefined);
            HttpClientHandler httpClientHandler = new HttpClientHandler();
            using (HttpClient client = new HttpClient(httpClientHandler))
            {
                try
                {
                    if (string.IsNullOrEmpty(customSandboxUrlConnectionCheckDto.Url))
                    {
                        return Ok(false);
                    }
                    // The sandbox uses a shorter reachability path than the other servers.
                    string url = customSandboxUrlConnectionCheckDto.Url + "/api/reachability";
                    HttpResponseMessage result = await client.GetAsync(url);
                    if (result.IsSuccessStatusCode == false)
                    {
                        httpClientHandler.Dispose();
                        return Ok(false);
                    }
                    httpClientHandler.Dispose();
                    return Ok(true);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.GetExceptionMessage(ex, user.Culture.GetLanguageEnum());
                    httpClientHandler.Dispose();
                    return Ok(false);
                }
            }
        }

        /// <summary>
        /// Lists servers of one type in a paged datatable. Which rows a caller sees depends on
        /// partner permissions from the request, admin status, role and the default remote admin
        /// account.
        /// </summary>
        [HttpGet("{serverType}/datatable")]
        public async Task<IActionResult> GetDatatable(ValvarelServerType serverType)
        {
            User user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ValvarelServers);
            IQueryable<ValvarelServer> query = _context.ValvarelServers.Where(x => x.Type == serverType).Include(x => x.CreatedByUser).AsNoTracking();
            UserHelperResponse checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            List<Guid?> partnerPermittedUserIds = new List<Guid?>();
            try
            {
                // Any exception while resolving the partner-permitted ids ends the request with
                // 400 and the exception message.
                partnerPermittedUserIds = (List<Guid?>)await UserHelper.GetPartnerPermittedUserIds(_context, Request);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
            // If no partner-permitted ids are available, visibility comes from the user's own
            // role. Otherwise only servers created by those ids are listed.
            if (partnerPermittedUserIds == null || !partnerPermittedUserIds.Any())
            {
                if (!checkUserAdminResponse.IsAdmin)
                {
                    // Non-admins also see the servers whose Host is the built-in update URL or
                    // this host's agent service address, whoever created them.
                    string hostAndPort = ValvarelWebHost.GetAgentServiceHostAndPort();
                    if (user.Role == UserRole.Partner)
                    {
                        // Partners see servers created by any user in their PermittedUsers list.
                        List<Guid?> permittedUsers = _context.PermittedUsers.Where(x => x.UserId == user.Id).Select(x => x.PermittedUserId).ToList();
                        query = query.Where(x => permittedUsers.Contains(x.CreatedByUserId) || x.Host == ValvarelWebHost.GetUpdateUrl() || x.Host == hostAndPort);
                    }
                    else
                    {
                        query = query.Where(x => x.CreatedByUserId == user.Id || x.Host == ValvarelWebHost.GetUpdateUrl() || x.Host == hostAndPort);
                    }
                }
                else if (!user.Name.Equals(GeneralVariables.DefaultRemoteAdmin))
                {
                    query = query.Where(x => !x.CreatedByUser.Name.Equals(GeneralVariables.DefaultRemoteAdmin));
                }
            }
            else
            {
                query = query.Where(x => partnerPermittedUserIds.Contains(x.CreatedByUserId));
            }
            IQueryable<ValvarelServerDataTableDto> dtoQuery = query.ProjectTo<ValvarelServerDataTableDto>(_mapper.ConfigurationProvider);
            // DataTableQuery applies the request's paging, filtering and sorting and returns the
            // current page with filtered and total counts.
            DataTableQueryResult<ValvarelServerDataTableDto> result = await DataTableQuery.ExecuteAsync(this, dtoQuery, x => x);
            List<ValvarelServerDataTableDto> orderedServersList = new List<ValvarelServerDataTableDto>();
            // For update servers with a policyId query parameter, the current page is reordered:
            // servers in the policy's UpdateServers list come first, in list order, marked
            // IsSelected.
            if (serverType == ValvarelServerType.UpdateServer)
            {
                string policyIdStr = Request.Query["policyId"].ToString();
                Guid? policyId = ObjectParser.ParseGuid(policyIdStr);
                if (policyId != null && policyId.Value != Guid.Empty)
                {
                    PolicyProperty? policyProperty = await _context.PolicyProperties.FirstOrDefaultAsync(x => x.PolicyId == policyId && x.Name == PolicyPropertyEnum.UpdateServers.ToString());
                    if (policyProperty != null)
                    {
                        List<Guid?> policyUpdateServerIds = new List<Guid?>();
                        // Example: page [A,B,C] and property "C,A" give [C,A,B] with C and A
                        // selected. Ids that are not on the current page are recorded but add no
                        // rows.
                        string[] updateServerIdStrings = policyProperty.Value.Split(",");
                        foreach (string updateServerIdString in updateServerIdStrings)
                        {
                            Guid? updateServerId = ObjectParser.ParseGuid(updateServerIdString);
                            if (updateServerId != null && updateServerId.Value != Guid.Empty)
                            {
                                policyUpdateServerIds.Add(updateServerId);
                                ValvarelServerDataTableDto? policyUpdateServer = result.PagedRows.FirstOrDefault(x => x.Id == updateServerId);
                                if (policyUpdateServer != null)
                                {
                                    policyUpdateServer.IsSelected = true;
                                    orderedServersList.Add(policyUpdateServer);
                                }
                            }
                        }
                        if (result.PagedRows.Any())
                        {
                            foreach (ValvarelServerDataTableDto item in result.PagedRows)
                            {
                                if (!policyUpdateServerIds.Any(x => x.Value == item.Id))
                                {
                                    orderedServersList.Add(item);
                                }
                            }
                        }
                        // The counts are carried over unchanged, since only the order and
                        // IsSelected flags of the page's rows change.
                        result = new DataTableQueryResult<ValvarelServerDataTableDto>(orderedServersList, result.FilteredRowCount, result.TotalRowCount);
                        return Ok(result);
                    }
                    else
                    {
                        return Ok(result);
                    }
                }
                else
                {
                    return Ok(result);
                }
            }
            else
            {
                return Ok(result);
            }
        }

        /// <summary>
        /// Lists remote admin records in a datatable. Non-admins see only their own records, or
        /// those of their permitted users if they are partners.
        /// </summary>
        [HttpGet("getRemoteAdminData")]
        public async Task<IActionResult> GetRemoteAdminData()
        {
            User user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ValvarelServers);
            IQueryable<RemoteAdmin> query = _context.RemoteAdmins.AsNoTracking();
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!checkUserAdminResponse.IsAdmin)
            {
                if (user.Role == UserRole.Partner)
                {
                    List<Guid?> permittedUsers = _context.PermittedUsers.Where(x => x.UserId == user.Id).Select(x => x.PermittedUserId).ToList();
                    query = query.Where(x => permittedUsers.Contains(x.CreatedByUserId));
                }
                else
                {
                    query = query.Where(x => x.CreatedByUserId == user.Id);
                }
            }
            IQueryable<RemoteAdminDto> dtoQuery = query.ProjectTo<RemoteAdminDto>(_mapper.ConfigurationProvider);
            DataTableQueryResult<RemoteAdminDto> result = await DataTableQuery.ExecuteAsync(this, dtoQuery, x => x);
            return Ok(result);
        }

        /// <summary>
        /// Returns one remote admin record. Non-admins must have created it, or they get 401.
        /// </summary>
        [HttpGet("getRemoteAdminDataById/{id}")]
        public async Task<IActionResult> GetRemoteAdminById([FromRoute] Guid id)
        {
            User currentUser = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, currentUser, PageId.Undefined, PageId.ValvarelServers);
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            RemoteAdmin? remoteAdmin = await _context.RemoteAdmins.SingleOrDefaultAsync(m => m.Id == id);
            if (remoteAdmin == null)
            {
                return NotFound();
            }
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, currentUser.Id);
            if (!checkUserAdminResponse.IsAdmin)
            {
                if (remoteAdmin.CreatedByUserId != currentUser.Id)
                {
                    return Unauthorized();
                }
            }
            RemoteAdminDto dto = _mapper.Map<RemoteAdminDto>(remoteAdmin);
            return Ok(dto);
        }

        /// <summary>
        /// Updates only the Name and Description of a remote admin record.
        /// </summary>
        [HttpPut("updateRemoteAdmin/{id}")]
        public async Task<IActionResult> Put(Guid id, [FromBody] RemoteAdminDto value)
        {
            AuditLog auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Modify,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.ValvarelServer
            };

            User user = await this.FindAuthenticatedUserAsync(_context);
            if (!ModelState.IsValid)
            {
                IActionResult responseId = await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
                return responseId;
            }
            UserHelper.CheckUserPermission(_context, user, PageId.ValvarelServers, PageId.Undefined, auditLog);
            var remoteAdmin = await _context.RemoteAdmins.FirstOrDefaultAsync(x => x.Id == id);
            if (remoteAdmin == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                // A missing id is answered with 400 here, not the 404 used by the server Put.
                return BadRequest();
            }
            remoteAdmin.Name = value.Name;
            remoteAdmin.Description = value.Description;
            await _context.SaveChangesAsync();
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            // Details starts empty on a new AuditLog, so the result is "|" plus the new name, for
            // example "|Branch".
            auditLog.Details += "|" + value.Name;
            await _context.CreateAuditLogAsync(auditLog, user);
            return NoContent();
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Posts this host's audience and agent service address to the given update server. Returns
        /// true on a 2xx response and false on any exception or non-success status.
        /// </summary>
        private async Task<bool> SendRemoteAdminAddressToUpdateServer(string updateServerHost, string? culture)
        {
            HttpClientHandler httpClientHandler = new HttpClientHandler();
            using (HttpClient client = new HttpClient(httpClientHandler))
            {
                try
                {
                    RemoteAdminDetailDto detail = new RemoteAdminDetailDto
                    {
                        RemoteServerAddress = ValvarelWebHost.GetAudience(),
                        AgentServerAddress = ValvarelWebHost.GetAgentServiceHostAndPort()
                    };
                    string url = updateServerHost + "/api/Reachability/v1/setRemoteAdminDetails";
                    Uri uri = new Uri(url);
                    HttpRequestMessage httpRequestMessage = new HttpRequestMessage()
                    {
                        RequestUri = uri,
                        Method = HttpMethod.Post,
                        Content = new ByteArrayContent((Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(detail))))
                    };
                    httpRequestMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    // .Result blocks until the response arrives instead of awaiting it.
                    HttpResponseMessage result = client.SendAsync(httpRequestMessage).Result;
                    // A non-2xx status throws here and is turned into false by the catch.
                    result.EnsureSuccessStatusCode();
                    return true;
                }
                catch (Exception ex)
                {
                    httpClientHandler.Dispose();
                    ExceptionHandler.GetExceptionMessage(ex, culture.GetLanguageEnum());
                    return false;
                }
            }
        }

        /// <summary>
        /// Reports whether another server of the same type has the same key fields. The key depends
        /// on the type: database name plus server name, host, host plus user name, or host plus
        /// both database fields for cloud.
        /// </summary>
        private bool ValvarelServerExists(Guid id, ValvarelServerDto value)
        {
            IQueryable<ValvarelServer>? hubQuery = null;
            switch (value.Type)
            {
                // Example: an existing LDAP server with Host "ldap1" and user "svc" makes a new
                // "ldap1"/"svc" a duplicate, while "ldap1"/"other" is not.
                case ValvarelServerType.DatabaseServer:
                    hubQuery = _context.ValvarelServers.Where(x => x.Type == value.Type && x.DatabaseName == value.DatabaseName && x.DatabaseServerName == value.DatabaseServerName);
                    break;
                case ValvarelServerType.UpdateServer:
                    hubQuery = _context.ValvarelServers.Where(x => x.Type == value.Type && x.Host == value.Host);
                    break;
                case ValvarelServerType.LDAPServer:
                    hubQuery = _context.ValvarelServers.Where(x => x.Type == value.Type && x.Host == value.Host && x.UserName == value.UserName);
                    break;
                case ValvarelServerType.LogServer:
                    hubQuery = _context.ValvarelServers.Where(x => x.Type == value.Type && x.Host == value.Host);
                    break;
                case ValvarelServerType.CloudDatabaseServer:
                    hubQuery = _context.ValvarelServers.Where(x => x.Type == value.Type && x.Host == value.Host && x.DatabaseName == value.DatabaseName && x.DatabaseServerName == value.DatabaseServerName);
                    break;
            }
            bool isExist = false;
            // Types with no case, such as RemoteAdmin, leave hubQuery null and are never
            // duplicates. Rows whose Id equals the given id are not counted.
            if (hubQuery != null && hubQuery.Any())
            {
                isExist = hubQuery.Any(x => x.Id != id);
            }
            return isExist;
        }

        /// <summary>
        /// Returns the agent service host and port without authentication. The method is async but
        /// contains no await.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("getAgentUrl")]
        public async Task<IActionResult> GetAgentUrl()
        {
            return Ok(new { Host = ValvarelWebHost.GetAgentServiceHostAndPort() });
        }

        /// <summary>
        /// True if any group was imported from this LDAP server. No user or permission lookup is
        /// done beyond the class-level Authorize.
        /// </summary>
        [HttpGet("{serverId}/checkLdapServerSynced")]
        public async Task<IActionResult> CheckLdapServerSynced(Guid serverId)
        {
            bool response = await _context.Groups.AnyAsync(x => x.ValvarelServerId == serverId);
            return Ok(response);
        }

        /// <summary>
        /// Returns every update server the caller may see as an array, with no datatable paging.
        /// The built-in update URL and one fixed external host are always excluded.
        /// </summary>
        [HttpGet("update")]
        public async Task<IActionResult> GetUpdateServers()
        {
            User user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ValvarelServers);
            // Beyond these exclusions, the partner, admin and role filters below match those in
            // GetDatatable.
            IQueryable<ValvarelServer> query = _context.ValvarelServers.Where(x => x.Type == ValvarelServerType.UpdateServer && x.Host != ValvarelWebHost.GetUpdateUrl() && x.Host != "https://update.provider.example").AsNoTracking().Include(x => x.CreatedByUser);
            UserHelperResponse checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            List<Guid?> partnerPermittedUserIds = new List<Guid?>();
            try
            {
                partnerPermittedUserIds = (List<Guid?>)await UserHelper.GetPartnerPermittedUserIds(_context, Request);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
            if (partnerPermittedUserIds == null || !partnerPermittedUserIds.Any())
            {
                if (!checkUserAdminResponse.IsAdmin)
                {
                    string hostAndPort = ValvarelWebHost.GetAgentServiceHostAndPort();
                    if (user.Role == UserRole.Partner)
                    {
                        List<Guid?> permittedUsers = _context.PermittedUsers.Where(x => x.UserId == user.Id).Select(x => x.PermittedUserId).ToList();
                        query = query.Where(x => permittedUsers.Contains(x.CreatedByUserId) || x.Host == ValvarelWebHost.GetUpdateUrl() || x.Host == hostAndPort);
                    }
                    else
                    {
                        query = query.Where(x => x.CreatedByUserId == user.Id || x.Host == ValvarelWebHost.GetUpdateUrl() || x.Host == hostAndPort);
                    }
                }
                else if (!user.Name.Equals(GeneralVariables.DefaultRemoteAdmin))
                {
                    query = query.Where(x => !x.CreatedByUser.Name.Equals(GeneralVariables.DefaultRemoteAdmin));
                }
            }
            else
            {
                query = query.Where(x => partnerPermittedUserIds.Contains(x.CreatedByUserId));
            }
            query = query.AsQueryable();
            // The projection runs synchronously with ToArray, even though the method is async.
            UpdateServerDto[] result = query.ProjectTo<UpdateServerDto>(_mapper.ConfigurationProvider).ToArray();
            return Ok(result);
        }
        #endregion
    }
}
