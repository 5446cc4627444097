/*
 * Exposes authenticated, rate-limited HTTP endpoints that read, add and remove URL whitelist
 * entries and list the device and group ids linked to an entry. Each action first resolves the
 * calling user from the database context and runs a page permission check for the whitelist and
 * settings pages before it reads or changes data. Deletions remove the device and group link rows
 * that reference an entry before removing the entry itself, and write an audit log record whose
 * severity reflects the outcome. Users who are not admins can only delete entries whose
 * CreatedByUserId matches their own id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.RateLimiting;
using Valvarel.RemoteAdministrator.Helpers;

namespace Valvarel.RemoteAdministrator.Controllers;

[Route("api/urls/whitelist")]
[Authorize]
[EnableRateLimiting("default")]
[ApiExplorerSettings(IgnoreApi = true)]
public partial class UrlWhitelistController : Controller
{
    private readonly ValvarelDbContext _context;
    private readonly IMapper _mapper;
    private readonly HandleExceededInputControlHelper _inputControlHelper;

    public UrlWhitelistController(ValvarelDbContext context, IMapper mapper, HandleExceededInputControlHelper inputControlHelper)
    {
        _context = context;
        _mapper = mapper;
        _inputControlHelper = inputControlHelper;
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> Get(Guid id)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.UrlWhitelist, PageId.Settings);

        // ProjectTo turns the mapping into the database select, so only the DTO's columns are
        // loaded, and the Id filter runs against the projected shape.
        var entity = await _context.UrlWhitelist.ProjectTo<UrllistEntryMiniDto>(_mapper.ConfigurationProvider).FirstOrDefaultAsync(x => x.Id == id);

        if (entity == null)
        {
            return NotFound();
        }

        return Ok(entity);
    }

    [HttpPost("force")]
    public async Task<IActionResult> Post([FromBody] UrlEntryDto value)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.UrlWhitelist, PageId.Settings);

        // The caller's id is stored as the creator. Delete and DeleteAll compare it with the
        // caller to limit what users who are not admins can remove.
        await _context.AddAsync(new UrlWhitelistEntry
        {
            Url = value.Url,
            CreatedByUserId = user.Id
        });

        await _context.SaveChangesAsync();
        return Ok();
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        // The audit record is built before the permission check so it can be passed into that
        // check. Each exit path below fills in its severity, and the success path also sets its
        // details.
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Delete,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.UrlWhiteList
        };

        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Settings, PageId.UrlWhitelist, auditLog);

        var response = await UserHelper.CheckUserAdmin(_context, user.Id);

        // AnyAsync is false when the id does not exist, so a user who is not an admin is not
        // forbidden for an unknown id and falls through to the not-found branch below.
        if (!response.IsAdmin && await _context.UrlWhitelist.AnyAsync(x => x.Id == id && x.CreatedByUserId != user.Id))
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return Forbid();
        }

        // Link rows are removed and saved first, so no device or group row still references the
        // entry when it is deleted.
        _context.DeviceBlackAndWhitelist.RemoveRange(_context.DeviceBlackAndWhitelist.Where(x => x.UrlWhitelistEntryId == id));
        _context.GroupBlackAndWhitelist.RemoveRange(_context.GroupBlackAndWhitelist.Where(x => x.UrlWhitelistEntryId == id));
        await _context.SaveChangesAsync();

        var item = await _context.UrlWhitelist.FirstOrDefaultAsync(x => x.Id == id);
        // An unknown id still returns Ok, with a Warning audit record and no Details, so repeating
        // a delete of the same id does not fail.
        if (item == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return Ok();
        }

        _context.UrlWhitelist.Remove(item);
        await _context.SaveChangesAsync();

        auditLog.Details = item.Url;
        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        await _context.CreateAuditLogAsync(auditLog, user);

        return Ok();
    }

    [HttpDelete("deleteAll/{isJustAddedItems}")]
    public async Task<IActionResult> DeleteAll(bool isJustAddedItems)
    {
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.DeleteAll,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.UrlWhiteList
        };

        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Settings, PageId.UrlWhitelist, auditLog);

        var data = new List<UrlWhitelistEntry>();

        var response = await UserHelper.CheckUserAdmin(_context, user.Id);

        // Cases: not admin gives own entries whatever the flag is; admin with true gives own
        // entries; admin with false gives every entry. Both operands of & are bool, so the result
        // matches &&.
        if (!response.IsAdmin || (response.IsAdmin & isJustAddedItems))
        {
            data = await _context.UrlWhitelist.Where(x => x.CreatedByUserId == user.Id).ToListAsync();
        }

        else
        {
            data = await _context.UrlWhitelist.ToListAsync();
        }

        var entryList = new List<UrlWhitelistEntry>();
        var deviceBlackAndWhite = new List<DeviceBlackAndWhiteEntry>();
        var groupBlackAndWhite = new List<GroupBlackAndWhiteEntry>();

        // For each selected entry, the device and group link rows that reference it are gathered;
        // the Where queries run against the database for every entry.
        foreach (var value in data)
        {
            var deviceBlackAndWhiteList = _context.DeviceBlackAndWhitelist.Where(x => x.UrlWhitelistEntryId == value.Id);

            if (deviceBlackAndWhiteList.Any())
            {
                deviceBlackAndWhite.AddRange(deviceBlackAndWhiteList);
            }

            var groupBlackAndWhiteList = _context.GroupBlackAndWhitelist.Where(x => x.UrlWhitelistEntryId == value.Id);

            if (groupBlackAndWhiteList.Any())
            {
                groupBlackAndWhite.AddRange(groupBlackAndWhiteList);
            }

            // The entry is read again by id, and the already loaded value, not entry, is queued
            // for removal.
            var entry = await _context.UrlWhitelist.FirstOrDefaultAsync(x => x.Id == value.Id);

            if (entry != null)
            {
                entryList.Add(value);
            }
        }

        // Device links, group links and entries are saved in three separate calls in this order,
        // so a failure in a later call leaves earlier removals committed.
        _context.DeviceBlackAndWhitelist.RemoveRange(deviceBlackAndWhite);
        await _context.SaveChangesAsync();

        _context.GroupBlackAndWhitelist.RemoveRange(groupBlackAndWhite);
        await _context.SaveChangesAsync();

        _context.UrlWhitelist.RemoveRange(entryList);
        await _context.SaveChangesAsync();

        // The record is always Information with no Details, even when no entries matched.
        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        await _context.CreateAuditLogAsync(auditLog, user);

        return Ok();
    }

    [HttpGet("getSelectedDevices/{id}")]
    public async Task<IActionResult> GetSelectedDevices(Guid id)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.UrlWhitelist, PageId.Settings);

        // Only device ids are returned; an unknown id or an entry with no links yields an empty
        // list rather than NotFound.
        var selectedItems = await _context.DeviceBlackAndWhitelist.Where(x => x.UrlWhitelistEntryId == id).Select(x => x.DeviceId).ToListAsync();

        return Ok(selectedItems);
    }

    [HttpGet("getSelectedGroups/{id}")]
    public async Task<IActionResult> GetSelectedGroups(Guid id)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.UrlWhitelist, PageId.Settings);

        // Same as GetSelectedDevices but over group link rows, returning group ids.
        var selectedItems = await _context.GroupBlackAndWhitelist.Where(x => x.UrlWhitelistEntryId == id).Select(x => x.GroupId).ToListAsync();

        return Ok(selectedItems);
    }
}
