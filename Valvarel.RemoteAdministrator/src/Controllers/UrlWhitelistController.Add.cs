/*
 * Handles a POST that adds a URL to the whitelist, links it to the chosen devices and groups, and
 * writes an audit log entry. The request first builds the audit record, then loads the caller and
 * validates the model. Next it checks page permission, normalizes the URL and queries the caller's
 * admin status. It then checks the selected devices and groups before the entry and its link rows
 * are saved together. Each early exit and the successful path record the audit entry with their
 * own severity.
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

namespace Valvarel.RemoteAdministrator.Controllers;

public partial class UrlWhitelistController : Controller
{
    /// <summary>
    /// Adds a new url to the whitelist.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> AddAsync([FromBody] UrlEntryDto value)
    {
        // The audit record is built before any check so every exit path can store it: invalid
        // model, empty URL, admin-check message and success.
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Create,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.UrlWhiteList
        };

        var user = await this.FindAuthenticatedUserAsync(_context);
        if (!ModelState.IsValid)
            return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);

        UserHelper.CheckUserPermission(_context, user, PageId.UrlWhitelist, default, auditLog);

        // Trimming turns a whitespace-only URL into an empty string, and a null URL becomes empty
        // too, so both are rejected next with a Warning audit.
        value.Url = value.Url?.Trim() ?? string.Empty;

        if (string.IsNullOrEmpty(value.Url))
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }

        var userPermittedGroups = user.PermittedGroups.Select(x => x.GroupId).ToList();
        var userManagedDevicesIds =
            await _context.Devices.Where(x => x.UserId == user.Id).Select(x => x.Id).ToListAsync();

        // Entries listed for the user's groups or devices.
        var allItems = _context.UrlWhitelist
            .Include(x => x.ListedDevices)
            .Include(x => x.ListedGroups)
            .AsNoTracking()
            .Where(x =>
                // User is authorized to this groups
                x.ListedGroups.Any(l => userPermittedGroups.Contains(l.GroupId)) ||
                // User has access to devices and owner of that
                x.ListedDevices.Any(l => userManagedDevicesIds.Contains(l.DeviceId))
            );

        var userHelperResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
        // A non-empty Message from CheckUserAdmin ends the request, with that message as the 400
        // body.
        if (!string.IsNullOrEmpty(userHelperResponse.Message))
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest(userHelperResponse.Message);
        }

        // Example: a user who is neither admin nor permitted and sends no groups and no devices
        // gets the entry assigned to every group in their PermittedGroups.
        if (!userHelperResponse.IsAdmin && !userHelperResponse.IsPermitted && value.SelectedGroups.Any() == false &&
            value.SelectedDevices.Any() == false)
            value.SelectedGroups = user.PermittedGroups.Select(x => x.GroupId).ToList();

        await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, value?.SelectedDevices, null, true);

        await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, value?.SelectedGroups, null, false);

        // The entry gets its new Id before the link rows are built, because each device and group
        // link row stores entry.Id.
        var entry = ObjectMapper.Map<UrlWhitelistEntry>(value);
        entry.Id = Guid.NewGuid();
        entry.UserId = user.Id;

        // A link row is created only for ids found in Devices, so unknown ids in SelectedDevices
        // produce no row; groups below work the same way.
        var devices = await _context.Devices
            .Where(x => value.SelectedDevices.Any(v => v == x.Id))
            .Select(x => new DeviceBlackAndWhiteEntry(x.Id, user.Id, null, null, entry.Id))
            .ToListAsync();

        _context.DeviceBlackAndWhitelist.AddRange(devices);

        var groups = await _context.Groups
            .Where(x => value.SelectedGroups.Any(v => v == x.Id))
            .Select(x => new GroupBlackAndWhiteEntry(x.Id, user.Id, null, null, entry.Id))
            .ToListAsync();

        _context.GroupBlackAndWhitelist.AddRange(groups);

        await _context.UrlWhitelist.AddAsync(entry);
        // The device links, group links and the entry are persisted together by this single
        // SaveChangesAsync call.
        await _context.SaveChangesAsync();

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        // On success the audit record carries the stored URL as its Details.
        auditLog.Details = entry.Url;
        await _context.CreateAuditLogAsync(auditLog, user);

        return Ok();
    }
}
