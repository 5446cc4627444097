/*
 * Exports selected file-whitelist entries as downloadable text: the posted ids are parsed into
 * GUIDs, matching rows are loaded and projected, duplicates removed, and the result is serialized
 * to JSON and passed through ItemListHelper. Both rejection paths record a warning audit entry
 * before answering with 400.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.AspNetCore.Rewrite;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Mvc.Rendering;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Common;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class FileWhitelistController : Controller
    {
        #region Actions

        /// <summary>
        /// Takes whitelist entry ids from the query string; a value that is not a valid GUID makes
        /// Guid.Parse throw a FormatException before any lookup runs.
        /// </summary>
        [HttpPost]
        [Route("downloadAll", Name = "DownloadAll")]
        public async Task<IActionResult> DownloadAll([FromQuery] List<string> selectedValues)
        {
            // Retrieve authenticated user
            var user = await this.FindAuthenticatedUserAsync(_context);

            // Create audit log
            var auditLog = new AuditLog()
            {
                AuditLogActionType = AuditLogActionType.Export,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.WhiteList
            };

            // Check user permissions
            UserHelper.CheckUserPermission(_context, user, PageId.FileWhitelist, PageId.Undefined, auditLog);

            // Get only valid list ids
            var itemListType = ItemListType.FileWhitelist;

            Guid objGuid = Guid.Empty;
            List<Guid> values = selectedValues.Select(x => objGuid = Guid.Parse(x)).ToList();

            // An empty selection is saved as a Warning audit log and rejected with 400.
            if (itemListType == ItemListType.Undefined || !values.Any())
            {
                // Log audit if nothing is valid.
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);

                // Send bad request code
                return BadRequest();
            }

            // The id list becomes a Contains filter in the query; ids with no matching row are
            // simply absent from the result instead of causing an error.
            List<FileItemDto> downloadTableEntries = await _context.FileWhitelist
                                          .Where(x => values.Contains(x.Id))
                                          .Select(x => new FileItemDto()
                                          {
                                              Description= x.Description,
                                              Fingerprint= x.Fingerprint,
                                              Size= x.Size
                                          })
                                          .ToListAsync();

            // Ids were supplied but none matched a stored entry, so this is logged and rejected
            // the same way as an empty selection.
            if (!downloadTableEntries.Any())
            {
                // Log if nothing is valid.
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);

                // Send bad request code
                return BadRequest();
            }

            // Distinct compares the anonymous objects by value, so two rows with equal Size,
            // Fingerprint and Description, such as 1024, "ab12", "tool", become one exported
            // entry.
            var exportData = downloadTableEntries.Select(prop => new { prop.Size, prop.Fingerprint, prop.Description }).Distinct();

            string serializedObjectText = JsonConvert.SerializeObject(exportData, new JsonSerializerSettings()
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            });

            string downloadText = ItemListHelper.ExportItemList(ItemListType.FileWhitelist, serializedObjectText, null);

            // Answers 200 with a JSON object whose Text property holds the export.
            return Ok(new { Text = downloadText });
        }
        #endregion
    }
}
