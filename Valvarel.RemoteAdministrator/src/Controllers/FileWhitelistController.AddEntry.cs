/*
 * Creates a file whitelist entry from a POSTed body and links it to the chosen devices and groups.
 * One audit log record follows the request, and its severity is set on whichever path ends the
 * call. The caller is checked in order: model validation, page permission, admin status, then
 * group and device permission. The DTO is then mapped to an entity with a fresh id, the link rows
 * are attached, and everything is saved in a single call.
 */
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Controllers;

public partial class FileWhitelistController : Controller
{
    #region POST Whitelist

    /// <summary>
    /// Add an entry to the elements whitelist
    /// </summary>
    /// <param name="value">Elements whitelist entry to add</param>
    /// <returns>Does not return anything, IActionResult for status</returns>
    [HttpPost]
    [Route("")]
    public async Task<IActionResult> AddFileWhitelistEntryAsync([FromBody] FilelistEntryDto value)
    {
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Create,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.WhiteList,
        };

        // The user is resolved before validation so that a validation failure can be attributed to
        // the caller.
        var user = await this.FindAuthenticatedUserAsync(_context);

        // Check validation
        if (!ModelState.IsValid)
            return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);

        UserHelper.CheckUserPermission(_context, user, PageId.FileWhitelist, PageId.Undefined, auditLog);

        var groupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
        var deviceIds = await _context.Devices.Where(x => x.UserId == user.Id).Select(x => x.Id).ToListAsync();

        var iocList = _context.IoCList
            .Include(x => x.ListedDevices)
            .Include(x => x.ListedGroups)
            .AsNoTracking()
            .Where(x => x.ListedGroups.Any(l => groupIds.Contains(l.GroupId)) || x.ListedDevices.Any(l => deviceIds.Contains(l.DeviceId)));

        // The helper reports Message, IsAdmin and IsPermitted, and any non-empty Message stops the
        // request here with a critical audit record and a 400.
        var iocListHelper = await UserHelper.CheckUserAdmin(_context, user.Id);

        if (!string.IsNullOrEmpty(iocListHelper.Message))
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Critical;
            await _context.CreateAuditLogAsync(auditLog, user);

            return BadRequest(iocListHelper.Message);
        }

        // For a caller who is neither admin nor permitted and names no targets, the entry is
        // scoped to all their permitted groups. For example, permitted groups A and B give
        // SelectedGroups [A, B].
        if (!iocListHelper.IsAdmin
            && !iocListHelper.IsPermitted
            && value.SelectedGroups.Any() == false
            && value.SelectedDevices.Any() == false)
        {
            value.SelectedGroups = user.PermittedGroups.Select(x => x.GroupId).ToList();
        }

        // Devices and groups are checked in separate calls, with isDevice switching the first call
        // to device ids.
        await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, value?.SelectedDevices, null, isDevice: true);
        await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, value?.SelectedGroups);

        var entry = ObjectMapper.Map<FileWhitelistEntry>(value);
        // The id is set before the link rows are built because each link row stores entry.Id.
        entry.Id = Guid.NewGuid();
        entry.UserId = user.Id;


        if (value.SelectedDevices != null)
        {
            // Rows come from the Devices table, so an id with no matching device creates no link,
            // and a repeated id still yields one row.
            var devices = await _context.Devices
                .Where(x => value.SelectedDevices.Any(v => v == x.Id))
                .Select(x => new DeviceBlackAndWhiteEntry(x.Id, user.Id, null, entry.Id, null))
                .ToListAsync();

            _context.DeviceBlackAndWhitelist.AddRange(devices);
        }

        if (value.SelectedGroups != null)
        {
            var groups = await _context.Groups
                .Where(x => value.SelectedGroups.Any(v => v == x.Id))
                .Select(x => new GroupBlackAndWhiteEntry(x.Id, user.Id, null, entry.Id, null))
                .ToListAsync();

            _context.GroupBlackAndWhitelist.AddRange(groups);
        }

        // The entry and its device and group links are written by the same SaveChangesAsync call.
        await _context.FileWhitelist.AddAsync(entry);
        await _context.SaveChangesAsync();

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        // The fingerprint is recorded as the audit detail so that the log names the whitelisted
        // file.
        auditLog.Details = entry.Fingerprint;
        await _context.CreateAuditLogAsync(auditLog, user);

        return Ok();
    }
    #endregion
}
