/*
 * Handles a form post that creates an IoC list entry. It validates the model, checks the caller's
 * page permission and admin status, trims the indicator fields, links the entry to the chosen
 * devices and groups, and writes an audit record. One audit log object is built first and passed
 * to the validation and permission helpers. The entry and its link rows are staged in the context
 * and persisted by the single SaveChangesAsync at the end.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Hubs;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.RateLimiting;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class IoCListController : Controller
    {
        [HttpPost("create")]
        public async Task<IActionResult> PostAsync([FromForm] IoCListItemDto item)
        {
            AuditLog auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Create,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.IoCList
            };

            User user = await this.FindAuthenticatedUserAsync(_context);

            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            }

            UserHelper.CheckUserPermission(_context, user, PageId.IoCList, default, auditLog);

            // Null indicator fields become empty strings and the others lose surrounding
            // whitespace, so the audit details chosen below never hold null for these four fields.
            item.Url = item.Url?.Trim() ?? string.Empty;
            item.Process = item.Process?.Trim() ?? string.Empty;
            item.Fingerprint = item.Fingerprint?.Trim() ?? string.Empty;
            item.FilePath = item.FilePath?.Trim() ?? string.Empty;

            List<Guid> groupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
            List<Guid> deviceIds = await _context.Devices.Where(x => x.UserId == user.Id).Select(x => x.Id).ToListAsync();

            IQueryable<IoCListItem> iocListItems = _context.IoCList
                .Include(x => x.ListedDevices)
                .Include(x => x.ListedGroups)
                .AsNoTracking()
                .Where(x => x.ListedGroups.Any(l => groupIds.Contains(l.GroupId)) || x.ListedDevices.Any(l => deviceIds.Contains(l.DeviceId)));

            UserHelperResponse response = await UserHelper.CheckUserAdmin(_context, user.Id);

            // A non-empty message from the admin check ends the request before anything is staged:
            // the audit is logged as Critical and the message is returned as a 400.
            if (!string.IsNullOrEmpty(response.Message))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Critical;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest(response.Message);
            }

            // A caller who is neither admin nor permitted and picked no devices or groups gets the
            // entry scoped to all of their permitted groups. For example, a user in groups A and B
            // ends up with SelectedGroups set to [A, B].
            if (!response.IsAdmin && !response.IsPermitted && !item.SelectedGroups.Any() && !item.SelectedDevices.Any())
            {
                item.SelectedGroups = user.PermittedGroups.Select(x => x.GroupId).ToList();
            }

            await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, item?.SelectedDevices, isDevice: true);
            await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, item?.SelectedGroups, null, false);

            IoCListItem entry = ObjectMapper.Map<IoCListItem>(item);

            // The id is set before the link rows are built, so each device and group row can
            // reference the new entry.
            entry.Id = Guid.NewGuid();
            entry.UserId = user.Id;

            // Rows come only from selected ids that match existing devices, so unknown ids are
            // dropped. An id selected twice still yields one row, because the query runs over
            // devices, not over the selection.
            _context.DeviceBlackAndWhitelist.AddRange(await _context.Devices
                .Where(x => item.SelectedDevices.Any(v => v == x.Id))
                .Select(x => new DeviceBlackAndWhiteEntry(x.Id, user.Id, entry.Id, null, null))
                .ToListAsync()
            );

            _context.GroupBlackAndWhitelist.AddRange(await _context.Groups
                .Where(x => item.SelectedGroups.Any(v => v == x.Id))
                .Select(x => new GroupBlackAndWhiteEntry(x.Id, user.Id, entry.Id, null, null))
                .ToListAsync()
            );

            await _context.IoCList.AddAsync(entry);

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;

            // Sha256 and MD5 both record the fingerprint, and both process types record the
            // process. Any other type falls back to the description.
            switch (item.IoCType)
            {
                case IoCType.Sha256:
                case IoCType.MD5:
                    auditLog.Details = item.Fingerprint;
                    break;
                case IoCType.FilePath:
                    auditLog.Details = item.FilePath;
                    break;
                case IoCType.Url:
                    auditLog.Details = item.Url;
                    break;
                case IoCType.WindowsProcess:
                case IoCType.LinuxProcess:
                    auditLog.Details = item.Process;
                    break;
                default:
                    auditLog.Details = item.Description;
                    break;
            }

            await _context.CreateAuditLogAsync(auditLog, user);

            // Nothing from this request is persisted until this call.
            await _context.SaveChangesAsync();

            return Ok();
        }
    }
}
