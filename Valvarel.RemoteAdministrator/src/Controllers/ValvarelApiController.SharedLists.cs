/*
 * Serves the shared URL and file allow and block lists over the HTTP API. Blocked URLs and blocked
 * files share the IoCList table and are told apart by a filled Url or Fingerprint. Allowed files
 * sit in FileWhitelist, and allowed URLs sit in UrlWhitelist, which is only listed here. Every
 * action first rejects a blocked caller IP, then starts an audit log and reads the API key, and
 * writes an information audit entry after its work succeeds. List actions validate paging and page
 * AutoMapper projections through DataTableQuery. Create actions refuse entries already in the
 * allow list or IoCList, and delete actions clear device and group links before removing the
 * entry.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using static Valvarel.RemoteAdministrator.Models.DataContracts.ValvarelApiDto;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Features;
using System.IO.Compression;
using NPOI.XSSF.Streaming;
using NPOI.SS.Util;
using System.Security.Claims;

namespace Valvarel.RemoteAdministrator.Controllers
{
 public partial class ValvarelApiController : Controller
    {
        #region Shared


        /// <summary>
        /// Lists UrlWhitelist rows a page at a time. The filter parameter is not read in the body;
        /// only the raw query string value decides which count is reported.
        /// </summary>
        [HttpGet("shared/whitelist/url")]
        public async Task<IActionResult> GetSharedWhitelistURL([FromQuery] string filter, [FromQuery] int skip = 0, [FromQuery] int limit = 100)
        {
            // The IP check runs before the audit log is created or the API key is read, so a
            // blocked caller gets a 403 from Forbid without reaching the list query.
            var isBlocked = await CheckIpIsBlockedAsync();
            if (isBlocked)
            {
                return Forbid();
            }
            var auditLog = CreateAuditLog();
            string apiKey = GetApiKey();

            string message;
            // CheckLimitAndSkip decides whether skip and limit are acceptable and hands back the
            // rejection text through message. A rejected request is recorded as an audit error
            // before the 400 is returned.
            if (!CheckLimitAndSkip(skip, limit, out message))
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>(message));
            }

            // AsNoTracking keeps these read-only rows out of the change tracker, and ProjectTo
            // turns the AutoMapper map into the query's select, so only ApiSharedUrl fields are
            // loaded.
            var query = _context.UrlWhitelist.AsNoTracking().ProjectTo<ApiSharedUrl>(_mapper.ConfigurationProvider);

            // The controller itself is passed along with an identity selector and the paging
            // values. The result supplies the TotalRowCount, FilteredRowCount and PagedRows used
            // below.
            var data = await DataTableQuery.ExecuteApiAsync(this, query, x => x, skip, limit);


            long? totalCount = data.TotalRowCount;
            // A missing filter key yields an empty string here, so the unfiltered total is kept.
            // With a non-empty filter the filtered count is reported instead; for example, 500
            // rows in all with 12 matching gives 12.
            if (!string.IsNullOrEmpty(Request.Query["filter"].ToString()))
            {
                totalCount = data.FilteredRowCount;
            }

            await AuditLogInformation(auditLog, apiKey, "GET", "WhitelistUrl");
            // The second argument is skip plus limit, whatever the page actually held. For
            // example, skip 200 and limit 100 gives 300 even if only 40 rows came back.
            return Ok(new ApiGeneralReturn(totalCount, skip + limit, data.PagedRows));
        }

        /// <summary>
        /// Adds a URL to the block list as an IoCListItem that carries a Url but no fingerprint or
        /// size. The row is owned by the user who created the calling API key.
        /// </summary>
        [HttpPost("shared/blacklist/url")]
        public async Task<IActionResult> CreateBlacklistEntry(
            [FromQuery] string url,
            [FromQuery] string description)
        {
            var isBlocked = await CheckIpIsBlockedAsync();
            if (isBlocked)
            {
                return Forbid();
            }
            var auditLog = CreateAuditLog();

            // The key object supplies both the owner id for the new row and the Key string written
            // to the audit log.
            var apiKey = await GetApiKeyDto();

            // Trimming first turns a null or whitespace-only URL into an empty string, which is
            // then rejected. The value that is stored and compared has no surrounding spaces.
            url = url?.Trim() ?? string.Empty;

            if (string.IsNullOrEmpty(url))
            {
                return BadRequest(new ApiResponse<string>("Url can not be empty."));
            }

            // Both lists are checked by exact match on the trimmed URL, so a URL can't be blocked
            // while it is allowed, and can't be blocked twice.
            if (await _context.IoCList.AnyAsync(x => x.Url == url))
            {
                return BadRequest(new ApiResponse<string>("Url already in the list."));
            }
            if (await _context.UrlWhitelist.AnyAsync(x => x.Url == url))
            {
                return BadRequest(new ApiResponse<string>("Url already in the whitelist."));
            }

            var userId = apiKey.CreatedByUserId;

            // A creator id of Guid.Empty is refused, so no row is stored without an owner.
            if (userId == Guid.Empty)
            {
                return BadRequest(new ApiResponse<string>("API Key not found."));
            }

            var urlEntity = new IoCListItem
            {
                Description = description,
                Url = url,
                UserId = userId
            };

            await _context.IoCList.AddAsync(urlEntity);

            // The audit entry is written only after the insert has been saved.
            await _context.SaveChangesAsync();
            await AuditLogInformation(auditLog, apiKey.Key, "POST", "IoClistUrl");

            return Ok(new ApiResponse<string>("Blacklist url added successfully."));
        }

        /// <summary>
        /// Removes a blocked URL by its IoCList Id. The lookup uses the Id alone, so it matches any
        /// IoCList row, including the rows the blocked-file delete works on.
        /// </summary>
        [HttpDelete("shared/blacklist/url/{sharedId}")]
        public async Task<IActionResult> DeleteSharedBlacklistURL(Guid sharedId)
        {
            var isBlocked = await CheckIpIsBlockedAsync();
            if (isBlocked)
            {
                return Forbid();
            }
            var auditLog = CreateAuditLog();
            string apiKey = GetApiKey();

            var entry = await _context.IoCList.FirstOrDefaultAsync(x => x.Id == sharedId);

            if (entry == null)
            {
                await AuditLogError(auditLog, apiKey);
                return NotFound(new ApiResponse<string>("IoCList url not found."));
            }

            // Device and group link rows that point at the item are removed and saved first. This
            // way none of them still refers to the item when the item itself is removed in the
            // second save.
            _context.DeviceBlackAndWhitelist.RemoveRange(_context.DeviceBlackAndWhitelist.Where(x => x.IoCListItemId == sharedId));
            _context.GroupBlackAndWhitelist.RemoveRange(_context.GroupBlackAndWhitelist.Where(x => x.IoCListItemId == sharedId));

            await _context.SaveChangesAsync();

            _context.IoCList.Remove(entry);

            await _context.SaveChangesAsync();
            await AuditLogInformation(auditLog, apiKey, "DELETE", "BlacklistUrl");

            return Ok(new ApiResponse<string>("IoCList url deleted successfully."));
        }

        /// <summary>
        /// Lists blocked URLs, following the same paging, count and audit steps as the URL
        /// whitelist listing.
        /// </summary>
        [HttpGet("shared/blacklist/url")]
        public async Task<IActionResult> GetSharedBlacklistURL([FromQuery] string? filter, [FromQuery] int skip = 0, [FromQuery] int limit = 100)
        {
            var isBlocked = await CheckIpIsBlockedAsync();
            if (isBlocked)
            {
                return Forbid();
            }
            var auditLog = CreateAuditLog();
            string apiKey = GetApiKey();

            string message;
            if (!CheckLimitAndSkip(skip, limit, out message))
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>(message));
            }

            // IoCList also holds file entries, so only rows with a non-empty Url are projected to
            // the URL shape.
            var query = _context.IoCList.AsNoTracking().Where(x => !string.IsNullOrEmpty(x.Url)).ProjectTo<ApiSharedUrl>(_mapper.ConfigurationProvider);

            var data = await DataTableQuery.ExecuteApiAsync(this, query, x => x, skip, limit);


            long? totalCount = data.TotalRowCount;
            if (!string.IsNullOrEmpty(Request.Query["filter"].ToString()))
            {
                totalCount = data.FilteredRowCount;
            }

            await AuditLogInformation(auditLog, apiKey, "GET", "IoClistUrl");

            return Ok(new ApiGeneralReturn(totalCount, skip + limit, data.PagedRows));
        }

        /// <summary>
        /// Adds a file to the allow list, identified by the pair of fingerprint and size and owned
        /// by the creator of the calling API key.
        /// </summary>
        [HttpPost("shared/whitelist/file")]
        public async Task<IActionResult> CreateWhitelistEntryFile([FromQuery] string fingerprint, [FromQuery] long size, [FromQuery] string description)
        {
            var isBlocked = await CheckIpIsBlockedAsync();
            if (isBlocked)
            {
                return Forbid();
            }
            var auditLog = CreateAuditLog();
            var apiKey = await GetApiKeyDto();

            fingerprint = fingerprint?.Trim() ?? string.Empty;

            // After trimming, the fingerprint must be exactly 32 characters long. Only its length
            // is checked here, not its content.
            if (string.IsNullOrEmpty(fingerprint) || fingerprint.Length != 32)
            {
                return BadRequest(new ApiResponse<string>("Fingerprint not valid."));
            }
            // A size of zero or below is refused.
            if (size <= 0)
            {
                return BadRequest(new ApiResponse<string>("Size should higher than 0."));
            }

            // Duplicates are judged on fingerprint and size together, so the same fingerprint with
            // a different size counts as a new entry. The IoCList check below keeps a file from
            // being both allowed and blocked.
            if (await _context.FileWhitelist.AnyAsync(x => x.Fingerprint == fingerprint && x.Size == size))
            {
                return BadRequest(new ApiResponse<string>("Entry already in the list."));
            }
            if (await _context.IoCList.AnyAsync(x => x.Fingerprint == fingerprint && x.Size == size))
            {
                return BadRequest(new ApiResponse<string>("Entry already in the IoClist."));
            }

            var userId = apiKey.CreatedByUserId;

            if (userId == Guid.Empty)
            {
                return BadRequest(new ApiResponse<string>("API Key not found."));
            }
            var entry = new FileWhitelistEntry
            {
                Description = description,
                Fingerprint = fingerprint,
                Size = size,
                UserId = userId
            };

            await _context.FileWhitelist.AddAsync(entry);

            await _context.SaveChangesAsync();
            await AuditLogInformation(auditLog, apiKey.Key, "POST", "WhitelistFile");

            return Ok(new ApiResponse<string>("Whitelist file added successfully."));
        }

        /// <summary>
        /// Removes an allowed file by its FileWhitelist Id, first clearing the device and group
        /// links that reference it through FileWhitelistEntryId.
        /// </summary>
        [HttpDelete("shared/whitelist/file/{sharedId}")]
        public async Task<IActionResult> DeleteSharedWhitelistFile(Guid sharedId)
        {
            var isBlocked = await CheckIpIsBlockedAsync();
            if (isBlocked)
            {
                return Forbid();
            }
            var auditLog = CreateAuditLog();
            string apiKey = GetApiKey();

            var entry = await _context.FileWhitelist.FirstOrDefaultAsync(x => x.Id == sharedId);

            if (entry == null)
            {
                await AuditLogError(auditLog, apiKey);
                return NotFound(new ApiResponse<string>("Whitelist file not found."));
            }

            _context.DeviceBlackAndWhitelist.RemoveRange(_context.DeviceBlackAndWhitelist.Where(x => x.FileWhitelistEntryId == sharedId));
            _context.GroupBlackAndWhitelist.RemoveRange(_context.GroupBlackAndWhitelist.Where(x => x.FileWhitelistEntryId == sharedId));

            // This first save commits the link removals before the entry is removed and saved, the
            // same two-step order the block-list deletes use.
            await _context.SaveChangesAsync();

            _context.FileWhitelist.Remove(entry);

            await _context.SaveChangesAsync();
            await AuditLogInformation(auditLog, apiKey, "DELETE", "WhitelistFile");

            return Ok(new ApiResponse<string>("Whitelist file deleted successfully."));
        }

        /// <summary>
        /// Lists every FileWhitelist row as ApiSharedFile. Unlike the block-list listings, no row
        /// filter is applied before paging.
        /// </summary>
        [HttpGet("shared/whitelist/file")]
        public async Task<IActionResult> GetSharedWhitelistFile([FromQuery] string? filter, [FromQuery] int skip = 0, [FromQuery] int limit = 100)
        {
            var isBlocked = await CheckIpIsBlockedAsync();
            if (isBlocked)
            {
                return Forbid();
            }
            var auditLog = CreateAuditLog();
            string apiKey = GetApiKey();

            string message;
            if (!CheckLimitAndSkip(skip, limit, out message))
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>(message));
            }

            var query = _context.FileWhitelist.AsNoTracking().ProjectTo<ApiSharedFile>(_mapper.ConfigurationProvider);

            var data = await DataTableQuery.ExecuteApiAsync(this, query, x => x, skip, limit);


            long? totalCount = data.TotalRowCount;
            if (!string.IsNullOrEmpty(Request.Query["filter"].ToString()))
            {
                totalCount = data.FilteredRowCount;
            }

            await AuditLogInformation(auditLog, apiKey, "GET", "WhitelistFile");

            return Ok(new ApiGeneralReturn(totalCount, skip + limit, data.PagedRows));
        }

        /// <summary>
        /// Adds a file to the block list as an IoCListItem with Fingerprint and Size but no Url,
        /// which keeps it out of the blocked-URL listing.
        /// </summary>
        [HttpPost("shared/blacklist/file")]
        public async Task<IActionResult> CreateBlacklistEntryFile([FromQuery] string fingerprint, [FromQuery] long size, [FromQuery] string description)
        {
            var isBlocked = await CheckIpIsBlockedAsync();
            if (isBlocked)
            {
                return Forbid();
            }
            var auditLog = CreateAuditLog();

            var apiKey = await GetApiKeyDto();
            // The creator id is read here but only checked after validation and the duplicate
            // checks, so those errors are reported first.
            var userIdOfApiKeyCreator = apiKey.CreatedByUserId;

            fingerprint = fingerprint?.Trim() ?? string.Empty;

            if (string.IsNullOrEmpty(fingerprint) || fingerprint.Length != 32)
            {
                return BadRequest(new ApiResponse<string>("Fingerprint not valid."));
            }
            if (size <= 0)
            {
                return BadRequest(new ApiResponse<string>("Size should higher than 0."));
            }

            // The entry is checked against the allow list first and then against IoCList, both
            // times on the fingerprint and size pair.
            if (await _context.FileWhitelist.AnyAsync(x => x.Fingerprint == fingerprint && x.Size == size))
            {
                return BadRequest(new ApiResponse<string>("Entry already in the whitelist."));
            }
            if (await _context.IoCList.AnyAsync(x => x.Fingerprint == fingerprint && x.Size == size))
            {
                return BadRequest(new ApiResponse<string>("Entry already in the list."));
            }

            if (userIdOfApiKeyCreator == Guid.Empty)
            {
                return BadRequest(new ApiResponse<string>("API Key not found."));
            }

            var entry = new IoCListItem
            {
                Description = description,
                Fingerprint = fingerprint,
                Size = size,
                UserId = userIdOfApiKeyCreator
            };

            await _context.IoCList.AddAsync(entry);

            await _context.SaveChangesAsync();
            await AuditLogInformation(auditLog, apiKey.Key, "POST", "IoClistFile");

            return Ok(new ApiResponse<string>("Blacklist file added successfully."));
        }

        /// <summary>
        /// Removes a blocked file by Id, using the same two-step link and entry deletion as the
        /// blocked-URL delete. The Id lookup does not require the row to have a fingerprint.
        /// </summary>
        [HttpDelete("shared/blacklist/file/{sharedId}")]
        public async Task<IActionResult> DeleteSharedBlacklistFile(Guid sharedId)
        {
            var isBlocked = await CheckIpIsBlockedAsync();
            if (isBlocked)
            {
                return Forbid();
            }
            var auditLog = CreateAuditLog();
            string apiKey = GetApiKey();

            var entry = await _context.IoCList.FirstOrDefaultAsync(x => x.Id == sharedId);

            if (entry == null)
            {
                await AuditLogError(auditLog, apiKey);
                return NotFound(new ApiResponse<string>("IoCList file not found."));
            }

            _context.DeviceBlackAndWhitelist.RemoveRange(_context.DeviceBlackAndWhitelist.Where(x => x.IoCListItemId == sharedId));
            _context.GroupBlackAndWhitelist.RemoveRange(_context.GroupBlackAndWhitelist.Where(x => x.IoCListItemId == sharedId));

            await _context.SaveChangesAsync();

            _context.IoCList.Remove(entry);

            await _context.SaveChangesAsync();
            await AuditLogInformation(auditLog, apiKey, "DELETE", "BlacklistFile");

            return Ok(new ApiResponse<string>("IoCList file deleted successfully."));
        }

        /// <summary>
        /// Lists blocked files with the same paging, count and audit steps as the other listings.
        /// </summary>
        [HttpGet("shared/blacklist/file")]
        public async Task<IActionResult> GetSharedBlacklistFile([FromQuery] string? filter, [FromQuery] int skip = 0, [FromQuery] int limit = 100)
        {
            var isBlocked = await CheckIpIsBlockedAsync();
            if (isBlocked)
            {
                return Forbid();
            }
            var auditLog = CreateAuditLog();
            string apiKey = GetApiKey();

            string message;
            if (!CheckLimitAndSkip(skip, limit, out message))
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>(message));
            }

            // Blocked files are read from IoCList, which holds URL entries as well.
            // Only rows with a fingerprint are projected to the file shape here.
            var query = _context.IoCList.AsNoTracking().Where(x => !string.IsNullOrEmpty(x.Fingerprint)).ProjectTo<ApiSharedFile>(_mapper.ConfigurationProvider);

            var data = await DataTableQuery.ExecuteApiAsync(this, query, x => x, skip, limit);


            long? totalCount = data.TotalRowCount;
            if (!string.IsNullOrEmpty(Request.Query["filter"].ToString()))
            {
                totalCount = data.FilteredRowCount;
            }

            await AuditLogInformation(auditLog, apiKey, "GET", "IoClistFile");

            return Ok(new ApiGeneralReturn(totalCount, skip + limit, data.PagedRows));
        }

        #endregion

    }
}
