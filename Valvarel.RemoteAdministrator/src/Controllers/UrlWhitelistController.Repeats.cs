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

// Not compiled: actions moved line for line out of the other parts of UrlWhitelistController: another action of the
// class serves the same route and verb more fully, or the action is written against another design (see the README,
// files not compiled).
namespace Valvarel.RemoteAdministrator.Controllers
{
public partial class UrlWhitelistController : Controller
{
    [HttpGet]
    public async Task<IActionResult> Get()
    {
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.OpenApp,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.UrllistPage
        };

        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Urllist, PageId.AppSettings, auditLog);

        var response = await UserHelper.CheckUserAdmin(_context, user.Id);

        if (response.IsAdmin)
        {
            var data = await _context.DeviceBlackAndWhitelist.Where(x => x.IsBlacklist == false).ProjectTo<WhiteListEntryViewModelDto>(_mapper.ConfigurationProvider).ToListAsync();

            return Ok(data);
        }

        var userIds = response.Nodes;
        userIds.Add(user.Id);

        var blackAndWhitelist = await _context.DeviceBlackAndWhitelist.Where(x => userIds.Contains(x.CreatedByUserId) || userIds.Contains(x.Device.ParentDevice.UserId) || userIds.Contains((Guid)x.Device.ParentDevice.User.AssociatedUserId)).ProjectTo<WhiteListEntryViewModelDto>(_mapper.ConfigurationProvider).ToListAsync();

        return Ok(blackAndWhitelist);
    }

    [HttpPost]
    public async Task<IActionResult> CheckExistData([FromBody] UrlEntryDto value)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Urllist, PageId.AppSettings);

        var messages = await UrlHelper.CheckExistData(_context, value, _mapper);

        if (messages.IsExist)
        {
            return Ok(messages);
        }

        await UrlHelper.AddUrl(_context, value, messages, user.Id);
        messages.IsExist = true;

        return Ok(messages);
    }


    [HttpPut("{urlWhitelistEntryId}")]
    public async Task<IActionResult> Put(Guid urlWhitelistEntryId, [FromBody] UrlEntryDto value)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Urllist, PageId.AppSettings);

        var response = await UserHelper.CheckUserAdmin(_context, user.Id);

        if (!response.IsAdmin && await _context.UrlWhitelist.AnyAsync(x => x.Id == urlWhitelistEntryId && x.CreatedByUserId != user.Id))
        {
            return Forbid();
        }

        var urlEntry = _mapper.Map<UrlWhitelistEntry>(new DeviceBlackAndWhiteEntry
        {
            Url = value.Url,
            IsBlacklist = value.IsBlackList,
            CreatedByUserId = user.Id,
            Device = null,
            Group = null
        });

        urlEntry.Id = urlWhitelistEntryId;
        _context.UrlWhitelist.Update(urlEntry);
        await _context.SaveChangesAsync();
        return Ok();
    }

    /// <summary>
    /// Despite its name and verb, this action changes nothing; it only reports whether another
    /// entry already holds the same URL.
    /// </summary>
    [HttpPut("{value:guid}")]
    public async Task<IActionResult> UpdateUrl([FromForm] UrlEntryDto value)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        var auditLog = new AuditLog
        {
            HostAddress = this.GetRemoteIpAddressInt()
        };

        if (!ModelState.IsValid)
            return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);

        // The permission check runs after validation, so invalid input is handled before any
        // permission lookup.
        UserHelper.CheckUserPermission(_context, user, PageId.UrlWhitelist, PageId.None);

        // Check whether the url is already in the allowlist
        if (await _context.UrlWhitelist.AnyAsync(x =>
                x.Url == value.Url &&
                x.Id != value.Id))
            return Ok(true);
        return Ok(false);
    }

    [HttpPost("export")]
    public async Task<IActionResult> ExportUrlWhiteList([FromBody] List<string> selectedValues)
    {
        var values = selectedValues.Select(x => Guid.TryParse(x, out var objGuid) ? objGuid : Guid.Empty)
            .Where(x => x != Guid.Empty).ToList();

        var whiteList = await _context.UrlWhitelist.Where(x => values.Contains(x.Id)).ToListAsync();
        var stringEncoder = StringEncodeFactory.CreateEncoder();
        var path = await IoCListItemExportHelper.ExportAsync(Valvarel.RemoteAdministrator.Data.IoCListItems.ExportCsvContent(whiteList), stringEncoder.Media.Url);

        return Ok(path);
    }

}
}
