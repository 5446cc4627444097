using AutoMapper;
using AutoMapper.QueryableExtensions;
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
/// Every action needs an authenticated user and is rate limited under the "default" policy; the
/// controller is hidden from API descriptions.
/// </summary>
[Authorize]
[Route("api/files/whitelist")]
[ApiExplorerSettings(IgnoreApi = true)]
[EnableRateLimiting("default")]
public partial class FileWhitelistController : Controller
{
    private readonly ValvarelDbContext _context;
    private readonly IMapper _mapper;
    private readonly HandleExceededInputControlHelper _inputControlHelper;

    public FileWhitelistController(ValvarelDbContext context, IMapper mapper, HandleExceededInputControlHelper inputControlHelper)
    {
        _context = context;
        _mapper = mapper;
        _inputControlHelper = inputControlHelper;
    }

    /// <summary>
    /// Get specific item from whitelist.
    /// </summary>
    /// <param name="id">Id of whitelist item which should be returned.</param>
    /// <returns>Whitelist item.</returns>
    [HttpGet("{id}")]
    public async Task<IActionResult> Get(Guid id)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        // Every read action checks the FilesWhitelistUpdate page in the second slot, while Delete
        // and DeleteAll pass it in the first slot together with the audit log.
        UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.FileWhitelist);

        // The projection runs in the database, so only the fields of FilelistEntryMiniDto are
        // read.
        var entry = await _context.FileWhitelist
            .ProjectTo<FilelistEntryMiniDto>(_mapper.ConfigurationProvider)
            .FirstOrDefaultAsync(x => x.Id == id);

        if (entry == null)
        {
            return NotFound();
        }

        return Ok(entry);
    }

    /// <summary>
    /// Add new item into the list.
    /// </summary>
    /// <param name="value">Item with new settings.</param>
    /// <returns>Ok.</returns>
    [HttpPost("force")]
    public async Task<IActionResult> Post([FromBody] FilelistEntryDto value)
    {
        var auditLog = new AuditLog { HostAddress = this.GetRemoteIpAddressInt(), AuditLogActionType = AuditLogActionType.Create, AuditLogDomain = AuditLogDomain.WhiteList };
        var user = await this.FindAuthenticatedUserAsync(_context);
        // The entry is built from the request before the permission check runs; it is only added
        // to the context after the check.
        var entry = FileWhitelistEntry.Create(user.Id, value);
        UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.FileWhitelist);

        await _context.FileWhitelist.AddAsync(entry);

        // Device and group lists are optional; null means the new entry gets no links of that
        // kind. Duplicate ids in a list each produce their own link row.
        if (value.SelectedDevices != null)
        {
            foreach (var device in value.SelectedDevices)
            {
                // Each link row references entry.Id, so that id must already be set by
                // FileWhitelistEntry.Create before the entry is saved.
                await _context.DeviceBlackAndWhitelist.AddAsync(new DeviceBlackAndWhiteEntry
                {
                    FileWhitelistEntryId = entry.Id,
                    DeviceId = device,
                    Id = Guid.NewGuid()
                });
            }
        }
        if (value.SelectedGroups != null)
        {
            foreach (var group in value.SelectedGroups)
            {
                await _context.GroupBlackAndWhitelist.AddAsync(new GroupBlackAndWhiteEntry
                {
                    FileWhitelistEntryId = entry.Id,
                    GroupId = group,
                    Id = Guid.NewGuid()
                });
            }
        }

        // One save stores the entry and all its links together.
        await _context.SaveChangesAsync();

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        await _context.CreateAuditLogAsync(auditLog, user);

        return Ok();
    }

    /// <summary>
    /// Delete whitelist item with given id from whitelist.
    /// </summary>
    /// <param name="id">Id of whitelist item which should be deleted.</param>
    /// <returns>Ok.</returns>
    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        var auditLog = new AuditLog { HostAddress = this.GetRemoteIpAddressInt(), AuditLogActionType = AuditLogActionType.Delete, AuditLogDomain = AuditLogDomain.WhiteList };
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.FileWhitelist, PageId.Undefined, auditLog);

        // Link rows are removed before the entry itself is looked up, so an unknown id still
        // clears any device or group rows carrying that id and then logs a Warning.
        var deviceBlackAndWhite = _context.DeviceBlackAndWhitelist.Where(x => x.FileWhitelistEntryId == id);
        _context.DeviceBlackAndWhitelist.RemoveRange(deviceBlackAndWhite);
        
        var groupBlackAndWhite = _context.GroupBlackAndWhitelist.Where(x => x.FileWhitelistEntryId == id);
        _context.GroupBlackAndWhitelist.RemoveRange(groupBlackAndWhite);

        await _context.SaveChangesAsync();


        var entry = await _context.FileWhitelist.FirstOrDefaultAsync(x => x.Id == id);
        if (entry == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);

            return Ok();
        }

        // The fingerprint is copied into the audit details before removal, while the entry is
        // still loaded.
        auditLog.Details = entry.Fingerprint;

        _context.FileWhitelist.Remove(entry);
        await _context.SaveChangesAsync();

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        await _context.CreateAuditLogAsync(auditLog, user);

        return Ok();
    }
    
    /// <summary>
    /// Delete all whitelist entries.
    /// </summary>
    /// <returns>Ok.</returns>
    [HttpDelete("deleteAll/{isJustAddedItems}")]
    public async Task<IActionResult> DeleteAll(bool isJustAddedItems)
    {
        var auditLog = new AuditLog { HostAddress = this.GetRemoteIpAddressInt(), AuditLogActionType = AuditLogActionType.DeleteAll, AuditLogDomain = AuditLogDomain.WhiteList };
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.FileWhitelist, PageId.Undefined, auditLog);

        var fileWhitelist = new List<FileWhitelistEntry>();
        var userHelper = await UserHelper.CheckUserAdmin(_context, user.Id);
        // Non-admins only ever clear entries they created; admins clear everything unless
        // isJustAddedItems is true, in which case they get the same own-entries filter. Example:
        // an admin with isJustAddedItems false removes all entries, including those of other
        // users.
        if (userHelper.IsAdmin == false || (userHelper.IsAdmin && isJustAddedItems))
        {
            fileWhitelist = await _context.FileWhitelist.Where(x => x.CreatedByUserId == user.Id).ToListAsync();
        }
        else
        {
            fileWhitelist = await _context.FileWhitelist.ToListAsync();
        }

        var entryList = new List<FileWhitelistEntry>();
        var deviceBlackAndWhite = new List<DeviceBlackAndWhiteEntry>();
        var groupBlackAndWhite = new List<GroupBlackAndWhiteEntry>();
        foreach (FileWhitelistEntry value in fileWhitelist)
        {
            // These queries run once per entry, so a list of n entries costs several round trips
            // for each of the n entries.
            var device = _context.DeviceBlackAndWhitelist.Where(x => x.FileWhitelistEntryId == value.Id);
            if (device.Any())
            {
                deviceBlackAndWhite.AddRange(device);
            }

            var group = _context.GroupBlackAndWhitelist.Where(x => x.FileWhitelistEntryId == value.Id);
            if (group.Any())
            {
                groupBlackAndWhite.AddRange(group);
            }
            
            // Each entry is read again by id, and only entries found by that second read are
            // queued for removal.
            var entry = await _context.FileWhitelist.FirstOrDefaultAsync(x => x.Id == value.Id);
            if (entry != null)
            {
                entryList.Add(value);
            }
        }

        // Link rows go first and are saved on their own so no device or group row still points at
        // an entry when the entries are removed below; the group rows and then the entries follow
        // the same pattern.
        _context.DeviceBlackAndWhitelist.RemoveRange(deviceBlackAndWhite);
        await _context.SaveChangesAsync();

        _context.GroupBlackAndWhitelist.RemoveRange(groupBlackAndWhite);
        await _context.SaveChangesAsync();

        _context.FileWhitelist.RemoveRange(entryList);
        await _context.SaveChangesAsync();

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        await _context.CreateAuditLogAsync(auditLog, user);

        return Ok();
    }

    /// <summary>
    /// Get selected devices for a whitelist item.
    /// </summary>
    /// <param name="id">Id of whitelist item.</param>
    /// <returns>List of selected devices.</returns>
    [HttpGet("getSelectedDevices/{id}")]
    public async Task<IActionResult> GetSelectedDevices(Guid id)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.FileWhitelist);
        
        // An unknown id gives an empty list rather than NotFound.
        var devices = await _context.DeviceBlackAndWhitelist.Where(x => x.FileWhitelistEntryId == id).Select(x => x.DeviceId).ToListAsync();

        return Ok(devices);
    }
    
    /// <summary>
    /// Get selected groups for a whitelist item.
    /// </summary>
    /// <param name="id">Id of whitelist item.</param>
    /// <returns>List of selected groups.</returns>
    [HttpGet("getSelectedGroups/{id}")]
    public async Task<IActionResult> GetSelectedGroups(Guid id)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.FileWhitelist);
        
        // As with devices, an unknown id gives an empty list.
        var groups = await _context.GroupBlackAndWhitelist.Where(x => x.FileWhitelistEntryId == id).Select(x => x.GroupId).ToListAsync();

        return Ok(groups);
    }
}
