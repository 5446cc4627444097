using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using AutoMapper.QueryableExtensions;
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

[Authorize]
[Route("api/ioc")]
[ApiExplorerSettings(IgnoreApi = true)]
[EnableRateLimiting("default")]
public partial class IoCListController(ValvarelDbContext context, IMapper mapper, HandleExceededInputControlHelper inputControlHelper) : Controller
{
    private readonly ValvarelDbContext _context = context;
    private readonly IMapper _mapper = mapper;
    private readonly HandleExceededInputControlHelper _inputControlHelper = inputControlHelper;

    [HttpGet("{id}")]
    public async Task<IActionResult> Get(Guid id)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.IoCList);
        var ioc = await _context.IoCList
            .ProjectTo<IoCItemMiniDto>(_mapper.ConfigurationProvider)
            .FirstOrDefaultAsync(x => x.Id == id);
        if (ioc == null)
        {
            return NotFound();
        }

        return Ok(ioc);
    }

    [HttpPost("check")]
    public async Task<IActionResult> CheckExistData([FromBody] IoCListItemDto value)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        var auditLog = new AuditLog
        {
            HostAddress = this.GetRemoteIpAddressInt(),
        };

        if (!ModelState.IsValid)
        {
            return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
        }

        UserHelper.CheckUserPermission(_context, user, PageId.IoCList, PageId.Undefined);
        switch (value.IoCType)
        {
            case IoCType.Url:
                var existDataUrl = await _context.UrlWhitelist.AnyAsync(x => x.Url == value.Url);
                return Ok(existDataUrl);
            case IoCType.Sha256 or IoCType.MD5:
                var existData = await _context.FileWhitelist.AnyAsync(x => x.Fingerprint == value.Fingerprint && x.Size == value.Size);
                return Ok(existData);
            default:
                return BadRequest();
        }
    }

    /// <summary>
    /// Refuses (403) a user who does not manage every group and device that the entry lists.
    /// </summary>
    private async Task CheckUserManagesListedTargetsAsync(User user, Guid id, AuditLog auditLog, UserHelperResponse adminResponse)
    {
        await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, await _context.DeviceBlackAndWhitelist.Where(x => x.IoCListItemId == id).Select(x => x.DeviceId).ToListAsync(), isDevice: true, checkUserAdminResponse: adminResponse);
        await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, await _context.GroupBlackAndWhitelist.Where(x => x.IoCListItemId == id).Select(x => x.GroupId).ToListAsync(), checkUserAdminResponse: adminResponse);
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Delete,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.IoCList,
        };
        var user = await this.FindAuthenticatedUserAsync(_context);

        UserHelper.CheckUserPermission(_context, user, PageId.IoCList, PageId.Undefined, auditLog);
        await CheckUserManagesListedTargetsAsync(user, id, auditLog, await UserHelper.CheckUserAdmin(_context, user.Id));

        _context.DeviceBlackAndWhitelist.RemoveRange(
            _context.DeviceBlackAndWhitelist.Where(x => x.IoCListItemId == id));
        _context.GroupBlackAndWhitelist.RemoveRange(
            _context.GroupBlackAndWhitelist.Where(x => x.IoCListItemId == id));
        await _context.SaveChangesAsync();

        var entry = await _context.IoCList.FirstOrDefaultAsync(x => x.Id == id);
        if (entry == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return Ok();
        }

        switch (entry.IoCType)
        {
            case IoCType.Sha256 or IoCType.MD5:
                auditLog.Details = entry.Fingerprint;
                break;
            case IoCType.Url:
                auditLog.Details = entry.Url;
                break;
            case IoCType.FilePath:
                auditLog.Details = entry.FilePath;
                break;
            case IoCType.WindowsProcess or IoCType.LinuxProcess:
                auditLog.Details = entry.Process;
                break;
            default:
                auditLog.Details = entry.Description;
                break;
        }

        _context.IoCList.Remove(entry);
        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        await _context.CreateAuditLogAsync(auditLog, user);

        await _context.SaveChangesAsync();

        return Ok();
    }

    [HttpDelete("deleteAll/{isJustAddedItems}")]
    public async Task<IActionResult> DeleteAll(bool isJustAddedItems)
    {
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.DeleteAll,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.IoCList,
        };

        var user = await this.FindAuthenticatedUserAsync(_context);

        UserHelper.CheckUserPermission(_context, user, PageId.IoCList, PageId.Undefined, auditLog);

        List<IoCListItem> entries;

        var adminCheck = await UserHelper.CheckUserAdmin(_context, user.Id);
        if (!adminCheck.IsAdmin || adminCheck.IsAdmin & isJustAddedItems)
        {
            entries = await _context.IoCList.Where(x => x.CreatedByUserId == user.Id).ToListAsync();
        }
        else
        {
            entries = await _context.IoCList.ToListAsync();
        }

        var entryList = new List<IoCListItem>();
        var deviceBlackAndWhite = new List<DeviceBlackAndWhiteEntry>();
        var groupBlackAndWhite = new List<GroupBlackAndWhiteEntry>();
        foreach (var value in entries)
        {
            var iocList = _context.DeviceBlackAndWhitelist.Where(x => x.IoCListItemId == value.Id);
            if (iocList.Any())
            {
                deviceBlackAndWhite.AddRange(iocList);
            }

            var iocListGroups = _context.GroupBlackAndWhitelist.Where(x => x.IoCListItemId == value.Id);
            if (iocListGroups.Any())
            {
                groupBlackAndWhite.AddRange(iocListGroups);
            }

            var entry = await _context.IoCList.FirstOrDefaultAsync(x => x.Id == value.Id);
            if (entry != null)
            {
                entryList.Add(value);
            }
        }

        _context.DeviceBlackAndWhitelist.RemoveRange(deviceBlackAndWhite);
        await _context.SaveChangesAsync();

        _context.GroupBlackAndWhitelist.RemoveRange(groupBlackAndWhite);
        await _context.SaveChangesAsync();

        _context.IoCList.RemoveRange(entryList);
        await _context.SaveChangesAsync();

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        await _context.CreateAuditLogAsync(auditLog, user);

        return Ok();
    }

    [HttpGet("getSelectedDevices/{id}")]
    public async Task<IActionResult> GetSelectedDevices(Guid id)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.IoCList);

        var values = await _context.DeviceBlackAndWhitelist.Where(x => x.IoCListItemId == id).Select(x => x.DeviceId)
            .ToListAsync();
        return Ok(values);
    }

    [HttpGet("getSelectedGroups/{id}")]
    public async Task<IActionResult> GetSelectedGroups(Guid id)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.IoCList);

        var values = await _context.GroupBlackAndWhitelist.Where(x => x.IoCListItemId == id).Select(x => x.GroupId)
            .ToListAsync();
        return Ok(values);
    }

    [HttpPost("export")]
    public async Task<IActionResult> ExportFileIoCList([FromBody] List<string> selectedValues)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        if (selectedValues.Any())
        {
            var values = selectedValues.Select(x => Guid.Parse(x)).ToList();
            var iocListEntries = await _context.IoCList.Where(x => values.Contains(x.Id)).Select(x => new IoCItemDto
            {
                Fingerprint = x.Fingerprint,
                Size = x.Size,
                IoCType = x.IoCType,
                Url = x.Url,
                FilePath = x.FilePath,
                Description = x.Description,
                Process = x.Process
            }).ToListAsync();
            return IoCItemHelper.CreateExcelByData(iocListEntries);
        }
        else
        {
            return IoCItemHelper.CreateExcelByData(null, true);
        }
    }

    [HttpGet("download/{fileName}")]
    public async Task<IActionResult> DownloadIoClist(string fileName)
    {
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Download,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.IoCList,
        };
        var user = await this.FindAuthenticatedUserAsync(_context);
        var result = ItemListHelper.DownloadExportedItem(fileName, HttpContext);

        if (result == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }

        auditLog.Details = fileName;

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        await _context.CreateAuditLogAsync(auditLog, user);

        return result;
    }
}
