/*
 * Exports selected URL whitelist entries as JSON. It parses the posted ids as GUIDs, checks the
 * caller's page permission, loads the matching rows, removes duplicate URL and description pairs,
 * serializes them and passes the text to ItemListHelper.ExportItemList for the response. An empty
 * selection, or one that matches no rows, records a warning audit entry and returns 400.
 */
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Controllers;

public partial class UrlWhitelistController : Controller
{
    [HttpPost("export/{selectedValues}")]
    public async Task<IActionResult> Export(List<string> selectedValues)
    {
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Export,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.UrlWhiteList
        };

        const ItemListType itemListType = ItemListType.UrlWhitelist;

        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.UrlWhitelist, PageId.Undefined, auditLog);

        var objGuid = Guid.Empty;
        // Guid.Parse throws FormatException on a malformed id, so a bad value fails the request
        // before any query runs or any audit entry is written.
        var values = selectedValues.Select(s => objGuid = Guid.Parse(s)).ToList();

        // Check that there are items selected to export
        if (itemListType != ItemListType.Undefined && values.Any())
        {
            // values.Contains becomes an IN filter on Id, and ids with no matching row are simply
            // left out.
            var listToExport = await _context.UrlWhitelist.Where(x => values.Contains(x.Id)).Select(
                    x => new UrlItemDto
                    {
                        Description = x.Description,
                        Url = x.Url
                    })
                .ToListAsync();

            if (!listToExport.Any())
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);

                return BadRequest();
            }

            // Anonymous types compare by property values, so Distinct folds two rows that share
            // both Url and Description into one entry, even when their ids differ.
            var listIpDeviceToExport = listToExport
                .Select(prop => new { UrlWhitelist = prop.Url, Description = prop.Description })
                .Distinct();
            var serialize = JsonConvert.SerializeObject(listIpDeviceToExport,
                new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });

            var jsonFile = ItemListHelper.ExportItemList(itemListType, serialize);
            return Ok(new { jsonFile });
        }

        // itemListType is a constant other than Undefined, so this path is reached only when no
        // ids were posted.
        auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
        await _context.CreateAuditLogAsync(auditLog, user);

        return BadRequest();
    }
}
