/*
 * Adds URLs taken from scan-log threats to the URL whitelist and links them to devices or groups;
 * it also serves exported whitelist files and imports whitelist entries from CSV text. Each action
 * builds an AuditLog first and resolves the signed-in user. It writes that log with Warning
 * severity on an early not-found or null-result exit, and with Information only after changes are
 * saved. The two add actions look up the scan-log entry by the request Id, then reuse the
 * whitelist row whose Url equals the threat name or create one. They stage every row on the shared
 * _context and commit it with a single SaveChangesAsync.
 */
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Controllers;

public partial class UrlWhitelistController : Controller
{
    /// <summary>
    /// Whitelists the threat URL of a scan-log entry. The result depends on the caller: admins get
    /// an unlinked entry, users without permitted groups get a link to one device, and other users
    /// get links to each permitted group.
    /// </summary>
    [HttpPost("addWhiteListOnAllDevices")]
    public async Task<IActionResult> AddWhiteListOnAllDevices([FromBody] UrlEntryDto value)
    {
        // An empty device selection is rejected before the user is resolved, so no audit log is
        // written for it.
        if (value == null || !value.SelectedDevices.Any()) return BadRequest();

        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Assign, HostAddress = this.GetRemoteIpAddressInt(), AuditLogDomain = AuditLogDomain.UrlWhiteList
        };

        var user = await this.FindAuthenticatedUserAsync(_context);
        if (!ModelState.IsValid) return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);

        // check permission
        UserHelper.CheckUserPermission(_context, user, PageId.UrlWhitelist, PageId.UrlWhitelist, auditLog);

        // Threat is included because its Name becomes the whitelist Url in every branch below.
        var urlScanLogEntry = await _context.UrlScanLogEntries.Include(x => x.Threat).FirstOrDefaultAsync(x => x.Id == value.Id);

        if (urlScanLogEntry == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);

            return NotFound();
        }

        // The admin result is computed once and passed into the group check, which then reuses it
        // instead of recomputing it.
        var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

        await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, value.SelectedDevices, checkUserAdminResponse: checkUserAdminResponse);

        // The match is on the exact Url, so an existing row is reused rather than a second row
        // being created for the same threat name.
        var urlWhiteItem = await _context.UrlWhitelist.FirstOrDefaultAsync(x => x.Url == urlScanLogEntry.Threat.Name);

        // For admins, a new entry gets no device or group links, and an existing entry loses all
        // of its links.
        if (checkUserAdminResponse.IsAdmin)
        {
            if (urlWhiteItem == null)
            {
                var entry = value.Map<UrlWhitelistEntry>();

                // The Url copied by Map, if any, is overwritten with the threat name, and the
                // current user becomes the owner.
                entry.Id = Guid.NewGuid();
                entry.UserId = user.Id;
                entry.Url = urlScanLogEntry.Threat.Name;

                _context.UrlWhitelist.Add(entry);
                auditLog.Details = entry.Url;
            }
            else
            {
                // remove all entries from device- and group-blacklist
                _context.DeviceBlackAndWhitelist.RemoveRange(_context.DeviceBlackAndWhitelist.Where(x => x.UrlWhitelistEntryId == urlWhiteItem.Id));
                _context.GroupBlackAndWhitelist.RemoveRange(_context.GroupBlackAndWhitelist.Where(x => x.UrlWhitelistEntryId == urlWhiteItem.Id));

                auditLog.Details = urlWhiteItem.Url;
            }
        }
        else
        {
            // The pattern matches both a null collection and an empty one. Such users get a device
            // link; users with at least one group get group links instead.
            if (user.PermittedGroups is not {Count: > 0}) // user has no groups set
            {
                // Only the first selected device is linked; selecting three devices links just the
                // first.
                var selectedDeviceId = value.SelectedDevices.FirstOrDefault();
                if (urlWhiteItem != null)
                {
                    // This check keeps the same device and entry pair from being linked twice.
                    var hasEntry = await _context.DeviceBlackAndWhitelist.AnyAsync(x => x.DeviceId == selectedDeviceId && x.UrlWhitelistEntryId == urlWhiteItem.Id);
                    if (!hasEntry)
                    {
                        _context.DeviceBlackAndWhitelist.Add(
                            new DeviceBlackAndWhiteEntry(selectedDeviceId, user.Id, null, null, urlWhiteItem.Id));
                    }

                    auditLog.Details = urlWhiteItem.Url;
                }
                else
                {
                    var entry = value.Map<UrlWhitelistEntry>();

                    entry.Id = Guid.NewGuid();
                    entry.UserId = user.Id;
                    entry.Url = urlScanLogEntry.Threat.Name;

                    // The link on the next line refers to entry.Id, which was set above, so both
                    // rows can be staged before anything is saved.
                    await _context.UrlWhitelist.AddAsync(entry);

                    _context.DeviceBlackAndWhitelist.Add(
                        new DeviceBlackAndWhiteEntry(selectedDeviceId, user.Id, null, null, entry.Id));

                    auditLog.Details = entry.Url;
                }
            }
            else
            {
                if (urlWhiteItem != null)
                {
                    // One link is added per permitted group, whatever devices were selected, and
                    // groups that already have a link are skipped.
                    foreach (var userGroup in user.PermittedGroups)
                    {
                        var hasEntry = await _context.GroupBlackAndWhitelist.AnyAsync(x => x.GroupId == userGroup.GroupId && x.UrlWhitelistEntryId == urlWhiteItem.Id);
                        if (!hasEntry)
                        {
                            _context.GroupBlackAndWhitelist.Add(
                                new GroupBlackAndWhiteEntry(userGroup.GroupId, user.Id, null, null, urlWhiteItem.Id));
                        }
                    }

                    auditLog.Details = urlWhiteItem.Url;
                }
                else
                {
                    var entry = value.Map<UrlWhitelistEntry>();

                    entry.Id = Guid.NewGuid();
                    entry.UserId = user.Id;
                    entry.Url = urlScanLogEntry.Threat.Name;

                    await _context.UrlWhitelist.AddAsync(entry);

                    foreach (var userGroup in user.PermittedGroups)
                    {
                        _context.GroupBlackAndWhitelist.Add(
                            new GroupBlackAndWhiteEntry(userGroup.GroupId, user.Id, null, null, entry.Id));
                    }

                    auditLog.Details = entry.Url;
                }
            }
        }

        // Every staged row is committed here in one call. The Information audit log is written
        // only after this call completes.
        await _context.SaveChangesAsync();

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        await _context.CreateAuditLogAsync(auditLog, user);

        return Ok();
    }
    
    /// <summary>
    /// Links the threat URL to the first selected device only, and does so whatever the caller's
    /// admin status or groups. Apart from that, it follows the same steps as the no-group branch of
    /// the all-devices action.
    /// </summary>
    [HttpPost("addWhiteListOnDevice")]
    public async Task<IActionResult> AddWhiteListOnDevice([FromBody] UrlEntryDto value)
    {
        if (value == null || !value.SelectedDevices.Any()) return BadRequest();

        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Assign, HostAddress = this.GetRemoteIpAddressInt(), AuditLogDomain = AuditLogDomain.UrlWhiteList
        };

        var user = await this.FindAuthenticatedUserAsync(_context);
        if (!ModelState.IsValid) return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);

        // check permission
        UserHelper.CheckUserPermission(_context, user, PageId.UrlWhitelist, PageId.UrlWhitelist, auditLog);

        var urlScanLogEntry = await _context.UrlScanLogEntries.Include(x => x.Threat).FirstOrDefaultAsync(x => x.Id == value.Id);

        if (urlScanLogEntry == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);

            return NotFound();
        }

        if (!value.SelectedDevices.Any())
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);

            return NotFound();
        }

        // No admin result is passed here, so the helper works out the admin status on its own.
        await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, value.SelectedDevices);

        var selectedDeviceId = value.SelectedDevices.FirstOrDefault();

        var urlWhiteItem = await _context.UrlWhitelist.FirstOrDefaultAsync(x => x.Url == urlScanLogEntry.Threat.Name);

        if (urlWhiteItem != null)
        {
            var hasEntry = await _context.DeviceBlackAndWhitelist.AnyAsync(x => x.DeviceId == selectedDeviceId && x.UrlWhitelistEntryId == urlWhiteItem.Id);
            if (!hasEntry)
            {
                _context.DeviceBlackAndWhitelist.Add(
                    new DeviceBlackAndWhiteEntry(selectedDeviceId, user.Id, null, null, urlWhiteItem.Id));
            }

            auditLog.Details = urlWhiteItem.Url;
        }
        else
        {
            var entry = value.Map<UrlWhitelistEntry>();

            entry.Id = Guid.NewGuid();
            entry.UserId = user.Id;
            entry.Url = urlScanLogEntry.Threat.Name;

            // The link uses the Guid assigned above. The link and the new entry are committed
            // together by the SaveChangesAsync below.
            _context.DeviceBlackAndWhitelist.Add(
                new DeviceBlackAndWhiteEntry(selectedDeviceId, user.Id, null, null, entry.Id));

            await _context.UrlWhitelist.AddAsync(entry);

            auditLog.Details = entry.Url;
        }

        await _context.SaveChangesAsync();

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        await _context.CreateAuditLogAsync(auditLog, user);

        return Ok();
    }

    /// <summary>
    /// Returns an exported whitelist file by name. The helper builds the result from fileName and
    /// the current HttpContext.
    /// </summary>
    [HttpGet("download/{fileName}")]
    public async Task<IActionResult> DownloadUrlWhitelist(string fileName)
    {
        var auditLog = new AuditLog {AuditLogActionType = AuditLogActionType.Export, HostAddress = this.GetRemoteIpAddressInt(), AuditLogDomain = AuditLogDomain.UrlWhiteList};

        var user = await this.FindAuthenticatedUserAsync(_context);

        var result = ItemListHelper.DownloadExportedItem(fileName, HttpContext);
        // A null result from the helper becomes BadRequest, with a Warning audit log that carries
        // no file name.
        if (result == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);

            return BadRequest();
        }

        // The file name is recorded only when a file result was produced.
        auditLog.Details = fileName;
        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        await _context.CreateAuditLogAsync(auditLog, user);

        return result;
    }

    /// <summary>
    /// Adds whitelist entries parsed from CSV text, skipping any URL that is already stored, and
    /// returns 204 whether or not anything was added.
    /// </summary>
    [HttpPost("import")]
    public async Task<IActionResult> Import([FromBody] ImportTextDto importValue)
    {
        var auditLog = new AuditLog { AuditLogActionType = AuditLogActionType.Import, HostAddress = this.GetRemoteIpAddressInt(), AuditLogDomain = AuditLogDomain.UrlWhiteList };
        var user = await this.FindAuthenticatedUserAsync(_context);

        // check permission
        UserHelper.CheckUserPermission(_context, user, PageId.UrlWhitelist, PageId.UrlWhitelist, auditLog);

        // Each parsed value carries a collection of rows with Url and Description, and these rows
        // are flattened into whitelist entries below.
        var values = importValue.MapFromCsv();
        // A single encoder is used for both the existence check and the stored value, so the two
        // compare in the same encoded form.
        var stringEncode = new StringEncodeHelper(StringEncodeFactory.CreateEncoder());

        foreach (var value in values)
        {
            if (value.Value.Any())
            {
                // Rows with an empty Url are skipped, and so are groups with no rows.
                foreach (var prop in value.Value.Where(prop => prop.Url.Length > 0))
                {
                    // The comparison uses the encoded form because stored Urls are saved encoded
                    // the same way; importing a URL that is already stored therefore adds nothing.
                    var encodedUrl = stringEncode.UrlParamEncode(prop.Url);
                    if (await _context.UrlWhitelist.AnyAsync(x => x.Url == encodedUrl))
                        continue;

                    await _context.UrlWhitelist.AddAsync(new UrlWhitelistEntry
                    {
                        Url = stringEncode.UrlParamEncode(prop.Url),
                        Description = stringEncode.HtmlEncode(prop.Description),
                        UserId = user.Id
                    });

                    // The raw, unencoded values are appended one line per added row, so skipped
                    // rows never show up in the audit details.
                    auditLog.Details += $"Url: {prop.Url}, Description: {prop.Description}{Environment.NewLine}";
                }
            }
        }

        // All new entries are saved in one call before the audit log is written.
        await _context.SaveChangesAsync();

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        await _context.CreateAuditLogAsync(auditLog, user);

        return NoContent();
    }
}
