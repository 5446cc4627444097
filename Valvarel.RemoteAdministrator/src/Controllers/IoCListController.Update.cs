/*
 * Handles a PUT that edits an existing IoC list entry, found by the route id, using the fields in
 * the request body. The audit log is built up front and each exit path reuses it; a missing entry
 * or an admin-check message is logged at Information, and a completed update at Warning. After the
 * permission and target checks pass, the code overwrites the entry's fields and replaces the
 * entry's device and group mappings with the requested ones. All of these changes are saved
 * together in one SaveChangesAsync call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using StackExchange.Redis;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class IoCListController : Controller
    {
        // Update the user's IOC
        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateUserIoC([FromRoute] Guid id, [FromBody] IoCListItemDto ioc)
        {
            // The action, domain and caller address are set once here so that every return path
            // records the same context; severity and details are filled in later, depending on the
            // outcome.
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Update,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.IoCList
            };

            // The user is fetched before validation because the invalid-input handler also
            // receives the user along with the audit log.
            var user = await this.FindAuthenticatedUserAsync(_context);

            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            }

            UserHelper.CheckUserPermission(_context, user, PageId.IoCList, PageId.Undefined, auditLog);

            // The entry is looked up by id alone, so any user passing the earlier checks reaches
            // the same entry.
            var existingIoC = await _context.IoCList.FirstOrDefaultAsync(x => x.Id == id);

            if (null == existingIoC)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, user);

                return NotFound();
            }

            var adminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

            // A non-empty message from the admin check ends the request with 400 and that message,
            // and the entry is not modified.
            if (!string.IsNullOrEmpty(adminResponse.Message))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest(adminResponse.Message);
            }

            // The groups and devices that the entry lists now must be the user's, as the new ones must.
            await CheckUserManagesListedTargetsAsync(user, id, auditLog, adminResponse);

            // If a caller who is neither admin nor permitted selects no groups and no devices, the
            // selection falls back to all of that user's permitted groups, so the entry still gets
            // targets.
            if (!adminResponse.IsAdmin && !adminResponse.IsPermitted && !ioc.SelectedGroups.Any() && !ioc.SelectedDevices.Any())
            {
                ioc.SelectedGroups = user.PermittedGroups.Select(x => x.GroupId).ToList();
            }

            await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, ioc?.SelectedDevices, isDevice: true);
            await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, ioc?.SelectedGroups, isDevice: false);

            existingIoC.Url = ioc.Url;
            existingIoC.FilePath = ioc.FilePath;
            existingIoC.Fingerprint = ioc.Fingerprint;
            existingIoC.Size = ioc.Size;
            existingIoC.Process = ioc.Process;
            existingIoC.Description = ioc.Description;
            existingIoC.ModifedByUserId = user.Id;

            // The switch uses the request's IoCType to choose what the audit details show. For
            // example, MD5 and Sha256 record the new fingerprint, and unlisted types fall back to
            // the description.
            switch (ioc.IoCType)
            {
                case IoCType.MD5:
                case IoCType.Sha256:
                    auditLog.Details = existingIoC.Fingerprint;
                    break;
                case IoCType.Url:
                    auditLog.Details = existingIoC.Url;
                    break;
                case IoCType.FilePath:
                    auditLog.Details = existingIoC.FilePath;
                    break;
                case IoCType.WindowsProcess:
                case IoCType.LinuxProcess:
                    auditLog.Details = existingIoC.Process;
                    break;
                default:
                    auditLog.Details = existingIoC.Description;
                    break;
            }

            // Note that this does as strict replacement as possible, there's no delta a device can recieve to update the IoCs. The issue is that this doesn't notify devices of the change like group and user assignment does
            // a device could miss a change here and have an outdated IoC list till next checkin/update
            // first, clear existing entries:
            _context.DeviceBlackAndWhitelist.RemoveRange(_context.DeviceBlackAndWhitelist.Where(x => x.IoCListItemId == id));
            // then get devices affected and add more
            var mappedDevices = await _context.Devices.Where(x => ioc.SelectedDevices.Any(v => v == x.Id)).Select(x => new DeviceBlackAndWhiteEntry(x.Id, user.Id, id, null, null)).ToListAsync();
            // Only selected ids that match an existing device produce a mapping. For example, a
            // selection of [A, B] where only A exists adds one entry, and a repeated id still maps
            // that device once.
            _context.DeviceBlackAndWhitelist.AddRange(mappedDevices);
            // then do the same for groups
            _context.GroupBlackAndWhitelist.RemoveRange(_context.GroupBlackAndWhitelist.Where(x => x.IoCListItemId == id));
            // Group mappings follow the same rule: unknown group ids are dropped, and each
            // existing group is mapped once.
            var mappedGroups = await _context.Groups.Where(x => ioc.SelectedGroups.Any(v => v == x.Id)).Select(x => new GroupBlackAndWhiteEntry(x.Id, user.Id, id, null, null)).ToListAsync();
            _context.GroupBlackAndWhitelist.AddRange(mappedGroups);

            if (ioc?.SelectedGroups.Count() >= 0 || ioc?.SelectedDevices.Count() >= 0)
            {
                existingIoC.IsDisabled = false;
            }

            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            // Field edits, removals, additions and the audit log are only staged in the change
            // tracker until this call, so they are persisted together.
            await _context.SaveChangesAsync();
            return Ok();
        }
    }
}
