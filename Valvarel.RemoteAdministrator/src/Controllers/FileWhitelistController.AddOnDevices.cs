/*
 * Whitelists a file recorded in a scan log entry, keyed by fingerprint and size, and can also
 * queue agent tasks that release quarantined copies of that file. Both add endpoints follow the
 * same path: build an audit record, resolve the caller, check input and permissions, and load the
 * scan entry. They then optionally queue tasks through GetInsertTaskInternalDataAsync, and finally
 * create or reuse the whitelist row and link it to devices or groups. Each queued task saves on
 * its own, and the whitelist changes are written by one later SaveChangesAsync. A third endpoint
 * serves a previously exported whitelist file and audits the download.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class FileWhitelistController : Controller
    {
        /// <summary>
        /// Admins whitelist the file without device or group links, while other callers scope it to
        /// their first selected device or to their directly permitted groups.
        /// </summary>
        [HttpPost("addWhiteListOnAllDevices")]
        public async Task<IActionResult> AddWhiteListOnAllDevices([FromBody] FilelistEntryDto value)
        {
            // An empty device selection is rejected before any audit record is built or any user
            // lookup happens.
            if (value == null || !value.SelectedDevices.Any())
            {
                return BadRequest();
            }

            // This one audit record is filled in along the way and written once, either as an
            // error for a missing scan entry or as information after saving.
            var attemptLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Assign,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.WhiteList
            };
            var user = await this.FindAuthenticatedUserAsync(_context);

            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, attemptLog, user);
            }
            UserHelper.CheckUserPermission(_context, user, PageId.FileWhitelist, default, attemptLog);
            // The request Id names a scan log entry, not a whitelist entry, and that entry's
            // fingerprint and size are what get whitelisted.
            var fileScanLogEntry = await _context.FileScanLogEntries.FirstOrDefaultAsync(x => x.Id == value.Id);

            if (fileScanLogEntry == null)
            {
                attemptLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(attemptLog, user, null);

                return NotFound();
            }

            // The admin result is computed once and reused both for the group check and for
            // choosing every branch below.
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

            await UserHelper.CheckUserPermittedGroupAsync(_context, user, attemptLog, value.SelectedDevices, default, true, checkUserAdminResponse);

            // Release tasks are queued before the whitelist row is touched, and each call saves
            // its own change, so a release already saved here is not undone if a later step fails.
            if (value.IsOutOfQuarantine)
            {
                if (checkUserAdminResponse.IsAdmin)
                {
                    // An admin releases every quarantined copy with the same fingerprint and size,
                    // on any agent. ToList materializes the matches first, so the loop does not
                    // enumerate a live query while each call runs its own SaveChangesAsync.
                    var otherFiles = _context.FileScanLogEntries.Where(x =>
                            x.Fingerprint == fileScanLogEntry.Fingerprint
                            && x.Size == fileScanLogEntry.Size
                            && x.Action == ScanAction.Quarantine)
                        .ToList();

                    foreach (var item in otherFiles)
                    {
                        await GetInsertTaskInternalDataAsync(item, _context, Request);
                    }
                }
                else
                {
                    // With no permitted groups, only the requested entry itself is passed on, and
                    // this branch does not check that it is quarantined.
                    if (user.PermittedGroups == null || !user.PermittedGroups.Any())
                    {
                        await GetInsertTaskInternalDataAsync(fileScanLogEntry, _context, Request);
                    }
                    else
                    {
                        // Collects each permitted group and all of its descendants so the query
                        // below also covers nested groups.
                        var allGroups = new List<Guid?>();

                        foreach (var group in user.PermittedGroups)
                        {
                            allGroups.Add(group.GroupId);
                            allGroups.AddRange(await GroupHelper.GetChildren(_context, group.GroupId));
                        }

                        // Drops null ids and duplicates: permitted groups A and B, where B is a
                        // child of A, give [A, B, B], which becomes [A, B].
                        allGroups = allGroups.Where(x => x.HasValue).Distinct().ToList();

                        // Agent and Device are included and null-checked so that only quarantined
                        // copies on devices inside the collected groups are released.
                        var otherFiles = _context.FileScanLogEntries
                            .Include(x => x.Agent)
                            .ThenInclude(x => x.Device)
                            .Where(x =>
                                x.Fingerprint == fileScanLogEntry.Fingerprint
                                && x.Size == fileScanLogEntry.Size
                                && x.Action == ScanAction.Quarantine
                                && x.Agent != null && x.Agent.Device != null && allGroups.Contains(x.Agent.Device.GroupId))
                            .ToList();

                        foreach (var item in otherFiles)
                        {
                            await GetInsertTaskInternalDataAsync(item, _context, Request);
                        }
                    }
                }
            }

            // An existing whitelist row is matched by fingerprint and size, the same key used to
            // match the scan entries.
            var fileWhiteItem =
                await _context.FileWhitelist.FirstOrDefaultAsync(x =>
                    x.Fingerprint == fileScanLogEntry.Fingerprint
                    && x.Size == fileScanLogEntry.Size);

            if (checkUserAdminResponse.IsAdmin)
            {
                // A new admin entry is added with no device or group links.
                if (fileWhiteItem == null)
                {
                    var entry = value.Map<FileWhitelistEntry>();
                    entry.Id = Guid.NewGuid();
                    entry.UserId = user.Id;
                    entry.Fingerprint = fileScanLogEntry.Fingerprint;
                    entry.Size = fileScanLogEntry.Size;
                    _context.FileWhitelist.Add(entry);
                    attemptLog.Details = entry.Fingerprint;
                }
                else
                {
                    // Reusing an existing entry as admin removes every device and group link to
                    // it, leaving the row in the same unlinked shape as one an admin creates.
                    attemptLog.Details = fileWhiteItem.Fingerprint;
                    _context.DeviceBlackAndWhitelist.RemoveRange(_context.DeviceBlackAndWhitelist.Where(x =>
                        x.FileWhitelistEntryId == fileWhiteItem.Id));
                    _context.GroupBlackAndWhitelist.RemoveRange(_context.GroupBlackAndWhitelist.Where(x =>
                        x.FileWhitelistEntryId == fileWhiteItem.Id));
                }
            }
            else
            {
                if (user.PermittedGroups == null || !user.PermittedGroups.Any())
                {
                    // Only the first selected device is used, and any further selections are
                    // ignored here.
                    var selectedDeviceId = value.SelectedDevices.FirstOrDefault();

                    if (fileWhiteItem != null)
                    {
                        // The link is added only when that device is not already linked, so
                        // repeating the request creates no duplicate.
                        if (!_context.DeviceBlackAndWhitelist.Any(x =>
                                x.DeviceId == selectedDeviceId
                                && x.FileWhitelistEntryId == fileWhiteItem.Id))
                        {
                            _context.DeviceBlackAndWhitelist.Add(
                                new DeviceBlackAndWhiteEntry(selectedDeviceId, user.Id, null, fileWhiteItem.Id, null));
                        }

                        attemptLog.Details = fileWhiteItem.Fingerprint;
                    }
                    else
                    {
                        // The new entry's Id is set before the link is built so the device link
                        // can reference it, and both are written by the final SaveChangesAsync.
                        var entry = value.Map<FileWhitelistEntry>();
                        entry.Id = Guid.NewGuid();
                        entry.UserId = user.Id;
                        entry.Fingerprint = fileScanLogEntry.Fingerprint;
                        entry.Size = fileScanLogEntry.Size;
                        await _context.FileWhitelist.AddAsync(entry);
                        _context.DeviceBlackAndWhitelist.Add(
                            new DeviceBlackAndWhiteEntry(selectedDeviceId, user.Id, null, entry.Id, null));
                        attemptLog.Details = entry.Fingerprint;
                    }
                }
                else
                {
                    if (fileWhiteItem != null)
                    {
                        // Only the directly permitted groups get links, not their descendants, and
                        // a group already linked is skipped.
                        foreach (var userGroup in user.PermittedGroups)
                        {
                            if (!_context.GroupBlackAndWhitelist.Any(x =>
                                    x.GroupId == userGroup.GroupId
                                    && x.FileWhitelistEntryId == fileWhiteItem.Id))
                            {
                                _context.GroupBlackAndWhitelist.Add(
                                    new GroupBlackAndWhiteEntry(userGroup.GroupId, user.Id, null, fileWhiteItem.Id,
                                        null));
                            }
                        }
                        
                        attemptLog.Details = fileWhiteItem.Fingerprint;
                    }
                    else
                    {
                        // Same creation as in the admin case, but scoped by one group link per
                        // permitted group.
                        var entry = value.Map<FileWhitelistEntry>();
                        entry.Id = Guid.NewGuid();
                        entry.UserId = user.Id;
                        entry.Fingerprint = fileScanLogEntry.Fingerprint;
                        entry.Size = fileScanLogEntry.Size;
                        await _context.FileWhitelist.AddAsync(entry);

                        foreach (var userGroup in user.PermittedGroups)
                        {
                            _context.GroupBlackAndWhitelist.Add(
                                new GroupBlackAndWhiteEntry(userGroup.GroupId, user.Id, null, entry.Id, null));
                        }
                        
                        attemptLog.Details = entry.Fingerprint;
                    }
                }
            }

            // Writes the new or reused whitelist row and its link changes in one call, before the
            // success audit record is created.
            await _context.SaveChangesAsync();
            attemptLog.AuditLogSeverity = AuditLogSeverity.Information;
            await _context.CreateAuditLogAsync(attemptLog, user, null);

            return Ok();
        }


        /// <summary>
        /// Scopes the whitelist to one device for any caller, with no admin branch.
        /// </summary>
        [HttpPost("addWhiteListOnDevice")]
        public async Task<IActionResult> AddWhiteListOnDevice([FromBody] FilelistEntryDto value)
        {
            if (value == null || !value.SelectedDevices.Any())
            {
                return BadRequest();
            }

            var attemptLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Assign,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.WhiteList
            };
            var user = await this.FindAuthenticatedUserAsync(_context);

            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, attemptLog, user);
            }
            UserHelper.CheckUserPermission(_context, user, PageId.FileWhitelist, default, attemptLog);

            if (!value.SelectedDevices.Any())
            {
                attemptLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(attemptLog, user, null);

                return NotFound();
            }

            var fileScanLogEntry = await _context.FileScanLogEntries.FirstOrDefaultAsync(x => x.Id == value.Id);

            if (fileScanLogEntry == null)
            {
                attemptLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(attemptLog, user, null);

                return NotFound();
            }

            // Unlike the all-devices endpoint, no admin check result is passed to the group check
            // here; null goes in its place.
            await UserHelper.CheckUserPermittedGroupAsync(_context, user, attemptLog, value.SelectedDevices, default, true, null);

            if (value.IsOutOfQuarantine)
            {
                // Only this one entry is released, and only if it is currently quarantined.
                if (fileScanLogEntry.Action == ScanAction.Quarantine)
                {
                    await GetInsertTaskInternalDataAsync(fileScanLogEntry, _context, Request);
                }
            }

            var fileWhiteItem =
                await _context.FileWhitelist.FirstOrDefaultAsync(x =>
                    x.Fingerprint == fileScanLogEntry.Fingerprint
                    && x.Size == fileScanLogEntry.Size);

            // As in the non-admin path of the all-devices endpoint, only the first selected device
            // gets a link.
            var selectedDeviceId = value.SelectedDevices.FirstOrDefault();

            // For an existing row, the device link is added only if it is missing, so repeated
            // calls add nothing new.
            if (fileWhiteItem != null)
            {
                if (!_context.DeviceBlackAndWhitelist.Any(x =>
                        x.DeviceId == selectedDeviceId
                        && x.FileWhitelistEntryId == fileWhiteItem.Id))
                {
                    _context.DeviceBlackAndWhitelist.Add(new DeviceBlackAndWhiteEntry(selectedDeviceId, user.Id, null,
                        fileWhiteItem.Id, null));
                }

                attemptLog.Details = fileWhiteItem.Fingerprint;
            }
            else
            {
                var entry = value.Map<FileWhitelistEntry>();
                entry.Id = Guid.NewGuid();
                entry.UserId = user.Id;
                entry.Fingerprint = fileScanLogEntry.Fingerprint;
                entry.Size = fileScanLogEntry.Size;
                // The link is tracked before the entry it points to, and both are written only by
                // SaveChangesAsync below.
                _context.DeviceBlackAndWhitelist.Add(new DeviceBlackAndWhiteEntry(selectedDeviceId, user.Id, null,
                    entry.Id, null));
                await _context.FileWhitelist.AddAsync(entry);
                attemptLog.Details = entry.Fingerprint;
            }

            await _context.SaveChangesAsync();
            attemptLog.AuditLogSeverity = AuditLogSeverity.Information;
            await _context.CreateAuditLogAsync(attemptLog, user, null);

            return Ok();
        }

        /// <summary>
        /// Serves an exported whitelist file by name and audits both failure and success, storing
        /// the file name only on success.
        /// </summary>
        [HttpGet("download/{fileName}")]
        public async Task<IActionResult> DownloadFileWhitelist(string fileName)
        {
            var attemptLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Download,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.WhiteList
            };
            var user = await this.FindAuthenticatedUserAsync(_context);
            // A null result means the helper produced no file, and the endpoint answers that with
            // BadRequest.
            var result = ItemListHelper.DownloadExportedItem(fileName, HttpContext);

            if (result == null)
            {
                attemptLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(attemptLog, user, null);

                return BadRequest();
            }

            attemptLog.Details = fileName;
            attemptLog.AuditLogSeverity = AuditLogSeverity.Information;
            await _context.CreateAuditLogAsync(attemptLog, user, null);

            return result;
        }

        /// <summary>
        /// crea tarea para marcar archivo/s
        /// </summary>
        public static async Task GetInsertTaskInternalDataAsync(FileScanLogEntry item, ValvarelDbContext dbContext, HttpRequest request)
        {
            // Queues a release task for one scan entry and marks that entry as deleted, forwarding
            // the caller's context and request to TaskHelper.InsertTaskInternal. A null entry is
            // ignored.
            if (item == null)
            {
                return;
            }

            // The task parameters carry the entry's UniqueId, while the DTO's QuarantineId holds
            // its database Id.
            var obj = new { QuarantineId = item.UniqueId, Action = ScanAction.Delete };
            var taskSubmittionDto = new TaskSubmissionDto
            {
                Parameters = JsonConvert.SerializeObject(obj),
                Type = AgentTaskType.Quarantine,
                QuarantineId = item.Id,
                IsAllSelected = true,
                AgentId = item.AgentId
            };

            // Continues when either the entry Id or the agent Id is set.
            if (item != null && (taskSubmittionDto.QuarantineId != default || taskSubmittionDto.AgentId != default))
            {
                var agent = await dbContext.Agents.Include(x => x.Device)
                    .FirstOrDefaultAsync(x => x.Id == taskSubmittionDto.AgentId.Value);

                // The task is queued only when the agent exists and has a device, and it targets
                // that single agent.
                if (agent?.Device != null)
                {
                    var selectedAgentIds = new[] { agent.Id };

                    await TaskHelper.InsertTaskInternal(dbContext, request, taskSubmittionDto, selectedAgentIds);
                }

                // The entry is marked Delete even when no task was queued, and saved at once. This
                // keeps it out of later Quarantine-filtered queries, so repeating a request does
                // not queue it again.
                item.Action = ScanAction.Delete;
                await dbContext.SaveChangesAsync();
            }
        }
    }
}
