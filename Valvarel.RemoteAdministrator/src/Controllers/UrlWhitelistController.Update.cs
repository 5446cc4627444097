/*
 * Handles an HTTP PUT that replaces a URL whitelist entry's URL, description and device and group
 * assignments. It prepares an audit record, then checks model state and page permission. It
 * rejects an empty trimmed URL, an unknown id or a failed admin lookup, and each of these three
 * exits writes the audit record at Information severity. The entry's existing device and group
 * links are then removed and rebuilt from the submitted ids. All changes are saved together before
 * the success audit is written.
 */
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Controllers
{
    /// <summary>
    /// Url whitelist controller
    /// </summary>
    public partial class UrlWhitelistController : Controller
    {
        /// <summary>
        /// Update url list
        /// </summary>
        /// <param name="urlWhitelistEntryId">Id</param>
        /// <param name="value">List of new values</param>
        /// <returns>IActionResult</returns>
        [HttpPut("{urlWhitelistEntryId}")]
        public async Task<IActionResult> Put(Guid urlWhitelistEntryId, [FromForm] UrlEntryDto value)
        {
            AuditLog auditLog = new AuditLog()
            {
                AuditLogActionType = AuditLogActionType.Update,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.UrlWhiteList
            };

            // The user is loaded before validation so that the invalid-input handler and every
            // audit write can be attributed to the caller.
            User user = await this.FindAuthenticatedUserAsync(_context);

            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            }

            UserHelper.CheckUserPermission(_context, user, PageId.UrlWhitelist, PageId.Undefined, auditLog);

            // A null URL becomes empty and surrounding whitespace is stripped, so a value like "
            // " ends up as "" and is rejected by the next check.
            value.Url = value.Url?.Trim() ?? string.Empty;

            if (string.IsNullOrEmpty(value.Url))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, user);

                return BadRequest();
            }

            UrlWhitelistEntry urlWhitelistEntry = await _context.UrlWhitelist.FirstOrDefaultAsync(x => x.Id == urlWhitelistEntryId);

            if (urlWhitelistEntry == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            // A non-empty Message means the lookup did not succeed, and that message becomes the
            // 400 response body.
            UserHelperResponse result = await UserHelper.CheckUserAdmin(_context, user.Id);

            if (!string.IsNullOrEmpty(result.Message))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, user);

                return BadRequest(result.Message);
            }

            // A user who is neither admin nor permitted and selected no groups or devices gets all
            // of their permitted groups instead; for example, permitted groups A and B with an
            // empty selection yields SelectedGroups = [A, B].
            if (!result.IsAdmin && !result.IsPermitted && !value.SelectedGroups.Any() && !value.SelectedDevices.Any())
            {
                value.SelectedGroups = user.PermittedGroups.Select(x => x.GroupId).ToList();
            }

            await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, value?.SelectedDevices);

            await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, value?.SelectedGroups, null, false);


            urlWhitelistEntry.Url = value.Url;
            urlWhitelistEntry.Description = value.Description;
            urlWhitelistEntry.ModifedByUserId = user.Id;

            // Old links are removed before new ones are added so the entry ends up with exactly
            // the submitted set; both steps stay pending until SaveChangesAsync.
            _context.DeviceBlackAndWhitelist.RemoveRange(_context.DeviceBlackAndWhitelist.Where(x => x.UrlWhitelistEntryId == urlWhitelistEntryId));

            // Only ids that match an existing device produce a link, so unknown ids are dropped
            // without an error.
            List<DeviceBlackAndWhiteEntry> devices = await _context.Devices.Where(x => value.SelectedDevices.Any(v => v == x.Id)).Select(x => new DeviceBlackAndWhiteEntry(x.Id, user.Id, null, null, urlWhitelistEntryId)).ToListAsync();
            _context.DeviceBlackAndWhitelist.AddRange(devices);

            _context.GroupBlackAndWhitelist.RemoveRange(_context.GroupBlackAndWhitelist.Where(x => x.UrlWhitelistEntryId == urlWhitelistEntryId));

            // Unknown group ids are likewise ignored.
            List<GroupBlackAndWhiteEntry> groups = await _context.Groups.Where(x => value.SelectedGroups.Any(v => v == x.Id)).Select(x => new GroupBlackAndWhiteEntry(x.Id, user.Id, null, null, urlWhitelistEntryId)).ToListAsync();
            _context.GroupBlackAndWhitelist.AddRange(groups);

            if ((value?.SelectedGroups.Count() >= 0 || value?.SelectedDevices.Count() >= 0))
            {
                urlWhitelistEntry.IsDisabled = false;
            }

            // Changes are saved before the success audit so that record is only written once the
            // update has been stored.
            await _context.SaveChangesAsync();

            // A successful update is logged as Critical, with the new URL as its details.
            auditLog.AuditLogSeverity = AuditLogSeverity.Critical;
            auditLog.Details = urlWhitelistEntry.Url;
            await _context.CreateAuditLogAsync(auditLog, user);

            return Ok();
        }
    }
}
