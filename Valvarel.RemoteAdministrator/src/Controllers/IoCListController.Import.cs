/*
 * Imports indicators of compromise from an uploaded JSON text. Each distinct item becomes a new
 * IoC list record owned by the current user, linked to the chosen devices and groups. An audit
 * entry is built up front; the branches shown record it with Error severity on failure and
 * Information on success. Input checks and permission checks run before anything is added to the
 * database context. New records and their device and group links are saved together in one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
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
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class IoCListController : Controller
    {
        /// <summary>
        /// Lifting the request size limit lets large import files reach the action instead of being
        /// rejected by the server's default body limit.
        /// </summary>
        [HttpPost("import")]
        [DisableRequestSizeLimit]
        public async Task<IActionResult> ImportExceptions([FromForm] ImportTextDto importValue)
        {
            // Built before any check so that every failing branch below can record the same entry,
            // including the caller's address.
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Import,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.IoCList,
            };
            // Resolved outside the try so the catch block can still attribute its audit entry to
            // this user.
            var user = await this.FindAuthenticatedUserAsync(_context);

            try
            {
                if (!ModelState.IsValid) return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
                UserHelper.CheckUserPermission(_context, user, PageId.IoCList, PageId.Undefined, auditLog);

                if (string.IsNullOrEmpty(importValue.FileText))
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    return BadRequest();
                }

                // Malformed JSON throws here and ends in the catch as a 400; a bare JSON null
                // deserializes to null and is handled just below.
                var data = JsonConvert.DeserializeObject<List<IoCItemDto>>(importValue.FileText);

                if (data == null)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    return BadRequest();
                }

                var userHelperResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

                // A non-admin who picked neither groups nor devices falls back to all of their
                // permitted groups; for example, permitted groups A and B give SelectedGroups =
                // [A, B]. With no permitted groups the import is refused.
                if (!(userHelperResponse.IsAdmin || importValue.SelectedGroups.Any() || importValue.SelectedDevices.Any()))
                {
                    if (!user.PermittedGroups.Count()
                        .Equals(0))
                        importValue.SelectedGroups =
                            user.PermittedGroups.Select(x => x.GroupId)
                                .ToList();
                    else
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                        await _context.CreateAuditLogAsync(auditLog, user);
                        return BadRequest();
                    }
                }

                // Devices are checked with the flag set to true and groups with it set to false;
                // both calls reuse the admin lookup made above.
                await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, importValue.SelectedDevices, null, true, userHelperResponse);
                await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, importValue.SelectedGroups, null, false, userHelperResponse);

                var entries = new List<IoCListItem>();
                await _context.IoCList.ToListAsync();

                // Anonymous types compare by every property, so Distinct drops items whose seven
                // fields are all equal; two identical items in the file yield one record.
                foreach (var prop in data.Select(prop =>
                             new
                             {
                                 prop.IoCType,
                                 prop.Size,
                                 prop.Fingerprint,
                                 prop.Description,
                                 prop.Url,
                                 prop.Process,
                                 prop.FilePath
                             })
                                .Distinct())
                {
                    var dto = new IoCListItemDto
                    {
                        Id = Guid.NewGuid(),
                        Fingerprint = prop.Fingerprint,
                        Size = prop.Size,
                        Description = prop.Description,
                        IoCType = prop.IoCType,
                        Url = prop.Url,
                        Process = prop.Process,
                        FilePath = prop.FilePath,
                        SelectedGroups = importValue.SelectedGroups,
                        SelectedDevices = importValue.SelectedDevices
                    };

                    var entry = ObjectMapper.Map<IoCListItem>(dto);
                    // A fresh Id is set after mapping, so the device and group links created below
                    // point at this entry's final key.
                    entry.Id = Guid.NewGuid();
                    entry.UserId = user.Id;

                    // Selected ids with no matching device produce no link, without any error;
                    // this query runs again for each imported item.
                    var devices = await _context.Devices.Where(x =>
                                                                     importValue.SelectedDevices.Any(v => (v == x.Id)))
                                                 .Select(x => new DeviceBlackAndWhiteEntry(x.Id, user.Id,
                                                          entry.Id, null, null))
                                                 .ToListAsync();
                    _context.DeviceBlackAndWhitelist.AddRange(devices);

                    var groups = await _context.Groups.Where(x =>
                                                                    importValue.SelectedGroups.Any(v => (v == x.Id)))
                                                .Select(x => new GroupBlackAndWhiteEntry(x.Id, user.Id,
                                                         entry.Id, null, null))
                                                .ToListAsync();
                    _context.GroupBlackAndWhitelist.AddRange(groups);
                    entries.Add(entry);
                }

                // Reached with no entries only when the JSON array was empty, because every item
                // yields an entry; this returns 404 rather than 400.
                if (!entries.Any())
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    return NotFound();
                }

                // Entries and all link rows queued above are persisted by the single
                // SaveChangesAsync call.
                await _context.IoCList.AddRangeAsync(entries);
                await _context.SaveChangesAsync();

                data = null;
                entries = null;
            }
            catch (Exception)
            {
                // Any exception, whether from parsing, a permission check or saving, is reduced to
                // an Error audit entry and a bare 400.
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest();
            }

            // Only the success path records the uploaded file name in the audit details.
            auditLog.Details = importValue.FileName;
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            await _context.CreateAuditLogAsync(auditLog, user);
            return Ok();
        }
    }
}
