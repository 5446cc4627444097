/*
 * Handles a PUT that replaces a file whitelist entry's fingerprint, size and description and
 * rebuilds its device and group links. One audit log record is built first, and each exit after
 * the user lookup writes it with a severity matching the outcome. Permission checks run before
 * anything is changed, and the entry's edits and link changes are saved together before the
 * success audit is written.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Controllers;

/// <summary>
/// FileWhitelist RESTful API.
/// </summary>
public partial class FileWhitelistController : Controller
{
	[HttpPut, Route("{fileWhitelistEntryId:guid}")]
	public async Task<IActionResult> UpdateFileWhitelistAsync([FromRoute] Guid fileWhitelistEntryId, [FromBody] FilelistEntryDto value)
	{
		// Severity and Details are filled in later, depending on which path the request ends on.
		AuditLog auditLog = new()
		{
			AuditLogActionType = AuditLogActionType.Update,
			HostAddress = this.GetRemoteIpAddressInt(),
			AuditLogDomain = AuditLogDomain.WhiteList,
		};

		var user = await this.FindAuthenticatedUserAsync(this._context);
		if (!ModelState.IsValid)
			return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
		UserHelper.CheckUserPermission(_context, user, PageId.FileWhitelist, PageId.Undefined, auditLog);
		// A missing entry is logged as a warning and answered with 404 before any admin or group
		// checks run.
		var record = await _context.FileWhitelist.FirstOrDefaultAsync(x => x.Id == fileWhitelistEntryId);
		if (record == null)
		{
			auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
			await _context.CreateAuditLogAsync(auditLog, user);
			return NotFound();
		}

		var response = await UserHelper.CheckUserAdmin(_context, user.Id);
		// A non-empty message means the admin check rejected the user, so the request ends with
		// 400 and that message.
		if (!string.IsNullOrEmpty(response.Message))
		{
			auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
			await _context.CreateAuditLogAsync(auditLog, user);
			return BadRequest(response.Message);
		}
		// Only when neither flag is set and no targets were sent do the user's own permitted
		// groups become the targets.
		if (!response.IsAdmin && !response.IsPermitted && !value.SelectedGroups.Any() && !value.SelectedDevices.Any())
		{
			// for delegated admins force populating selected groups with own groups
			value.SelectedGroups = user.PermittedGroups.Select(x => x.GroupId).ToList();
		}
		await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, value?.SelectedDevices, null, true);
		await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, value?.SelectedGroups, null, false);
		record.Fingerprint = value.Fingerprint;
		record.Size = value.Size;
		record.Description = value.Description;
		record.ModificationTime = DateTime.UtcNow;
		// Links are replaced, not merged: every existing device link for this entry is removed
		// before the new set is added.
		_context.DeviceBlackAndWhitelist.RemoveRange(_context.DeviceBlackAndWhitelist.Where(x => x.FileWhitelistEntryId == fileWhitelistEntryId));

		// Only ids found in Devices produce links, so unknown ids are dropped without an error;
		// the same holds for groups below.
		var devices = await _context.Devices.Where(x => value.SelectedDevices.Any(v => v == x.Id))
			.Select(
				x => new DeviceBlackAndWhiteEntry(x.Id, user.Id, null, fileWhitelistEntryId, null))
			.ToListAsync();
		_context.DeviceBlackAndWhitelist.AddRange(devices);

		_context.GroupBlackAndWhitelist.RemoveRange(_context.GroupBlackAndWhitelist.Where(x => x.FileWhitelistEntryId == fileWhitelistEntryId));

		var groups = await _context.Groups.Where(x => value.SelectedGroups.Any(v => v == x.Id))
			.Select(
				x => new GroupBlackAndWhiteEntry(x.Id, user.Id, null, fileWhitelistEntryId, null))
			.ToListAsync();
		_context.GroupBlackAndWhitelist.AddRange(groups);

		// Having any target re-enables the entry; with none, IsDisabled keeps its stored value.
		if (value?.SelectedGroups.Count() > 0 || value?.SelectedDevices.Count() > 0)
			record.IsDisabled = false;

		await _context.SaveChangesAsync();
		auditLog.AuditLogSeverity = AuditLogSeverity.Information;
		auditLog.Details = record.Fingerprint;
		await _context.CreateAuditLogAsync(auditLog, user);

		return Ok();
	}
}
