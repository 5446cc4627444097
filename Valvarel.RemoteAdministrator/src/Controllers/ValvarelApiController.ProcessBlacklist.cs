/*
 * Serves HTTP endpoints that add, delete and page process entries in the shared IoC list, with one
 * set for Windows processes and one for Linux processes, plus private helpers they share. Each
 * endpoint first checks the caller's remote IP against stored blocked addresses and returns Forbid
 * when it matches. Otherwise it starts an audit record, reads the API key from the "ApiAuth"
 * identity, does its work through _context, and writes the audit record with a masked key. Creates
 * tie the entry to the key's creating user, deletes remove device and group links before the
 * entry, and reads validate paging and project rows to DTOs with AutoMapper.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Extensions;
using Microsoft.AspNetCore.Mvc;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using DataContracts = Valvarel.RemoteAdministrator.Models.DataContracts.ValvarelApiDto;
using Microsoft.EntityFrameworkCore;
using ApiGeneralReturn = Valvarel.RemoteAdministrator.Models.DataContracts.ValvarelApiDto.ApiGeneralReturn;
using ApiSharedWindowsProcessDto = Valvarel.RemoteAdministrator.Models.DataContracts.ValvarelApiDto.ApiSharedWindowsProcess;
using ApiSharedLinuxProcessDto = Valvarel.RemoteAdministrator.Models.DataContracts.ValvarelApiDto.ApiSharedLinuxProcess;

namespace Valvarel.RemoteAdministrator.Controllers;

public partial class ValvarelApiController : Controller
{
    #region Process

    ///<summary>
    /// Creates a new windows process entry into IoClist
    ///
    ///</summary>
    [HttpPost("shared/blacklist/windowsProcess")]
    public async Task<IActionResult> CreateBlacklistEntryWindowsProcess([FromQuery] string? windowsProcess,
        [FromQuery] string? description)
    {
        // The IP check runs before anything else, so a blocked caller gets no database work and no
        // audit record.
        bool isIpBlocked = await CheckIpIsBlockedAsync();
        if (isIpBlocked)
        {
            return Forbid();
        }

        // Severity and details are filled in later; the validation failures below return without
        // writing this record.
        AuditLog auditLog = CreateAuditLog();
        // Looks the key up in ApiAccessTokens; an unknown key comes back with CreatedByUserId set
        // to Guid.Empty, which the check further down rejects.
        var apiKey = await GetApiKeyDto();

        // Null, "" and whitespace-only input all become "" and fail the next check; "  cmd.exe "
        // is stored as "cmd.exe".
        windowsProcess = windowsProcess?.Trim() ?? string.Empty;

        if (string.IsNullOrEmpty(windowsProcess))
        {
            return BadRequest(new ApiResponse<string>("Process can not be empty."));
        }

        // The duplicate check matches Process across the whole IoCList, so a name added through
        // the Linux endpoint also blocks the same name here.
        bool exist = await _context.IoCList.AnyAsync(x => x.Process == windowsProcess);
        if (exist)
        {
            return BadRequest(new ApiResponse<string>("Process already in the list."));
        }

        Guid? userId = apiKey.CreatedByUserId;
        // Guid.Empty is the value GetApiKeyDto gives when no token matches the caller's key.
        if (userId.HasValue && userId == Guid.Empty)
        {
            return BadRequest(new ApiResponse<string>("API Key not found."));
        }

        var entry = new IoCListItem
        {
            Description = description,
            Process = windowsProcess,
            UserId = userId
        };

        await _context.IoCList.AddAsync(entry);
        await _context.SaveChangesAsync();

        await AuditLogInformation(auditLog, apiKey.Key, "POST", "IoClist");

        return Ok(new ApiResponse<string>("IoClist process added successfully."));
    }


    ///<summary>
    /// Deletes a blacklist windows process entry
    ///
    ///</summary>
    [HttpDelete("shared/blacklist/windowsProcess/{sharedId}")]
    public async Task<IActionResult> DeleteSharedBlacklistWindowsProcess(Guid sharedId)
    {
        bool isIpBlocked = await CheckIpIsBlockedAsync();
        if (isIpBlocked)
        {
            return Forbid();
        }

        AuditLog auditLog = CreateAuditLog();
        var apiKey = GetApiKey();

        // The lookup is by Id alone over the whole IoCList, not only over entries created through
        // the Windows endpoint.
        var item = await _context.IoCList.FirstOrDefaultAsync(x => x.Id == sharedId);

        if (item == null)
        {
            // Not-found is logged at Warning severity with only the masked key as details.
            await AuditLogError(auditLog, apiKey);
            return NotFound(new ApiResponse<string>("IoCList windows process not found."));
        }

        // Device and group links that reference this item are removed and saved in their own save
        // first, so no link rows point at the entry when it is deleted.
        _context.DeviceBlackAndWhitelist.RemoveRange(_context.DeviceBlackAndWhitelist.Where(x => x.IoCListItemId == sharedId));
        _context.GroupBlackAndWhitelist.RemoveRange(_context.GroupBlackAndWhitelist.Where(x => x.IoCListItemId == sharedId));
        await _context.SaveChangesAsync();

        _context.IoCList.Remove(item);
        await _context.SaveChangesAsync();

        await AuditLogInformation(auditLog, apiKey, "DELETE", "BlacklistWindowsProcess");

        return Ok(new ApiResponse<string>("IoCList windows process deleted successfully."));
    }


    ///<summary>
    /// Returns blaclisted windows processes
    ///
    ///</summary>
    [HttpGet("shared/blacklist/windowsProcess")]
    public async Task<IActionResult> GetSharedBlacklistWindowsProcess([FromQuery] string? filter, [FromQuery] int skip = 0,
        [FromQuery] int limit = 100)
    {
        bool isIpBlocked = await CheckIpIsBlockedAsync();
        if (isIpBlocked)
        {
            return Forbid();
        }

        AuditLog auditLog = CreateAuditLog();
        var apiKey = GetApiKey();

        // Accepts a limit from 1 to 1000 and a skip of 0 or more.
        if (!CheckLimitAndSkip(skip, limit, out var message))
        {
            await AuditLogError(auditLog, apiKey);
            return BadRequest(new ApiResponse<string>(message));
        }

        // Read-only query; ProjectTo maps IoCList rows to the Windows DTO inside the query, so
        // only the mapped columns are selected.
        var query = _context.IoCList.AsNoTracking().ProjectTo<ApiSharedWindowsProcessDto>(_mapper.ConfigurationProvider);
        // DataTableQuery.ExecuteApiAsync applies skip and limit and returns the total count, the
        // filtered count and the page rows used below.
        var dataTableQuery = await DataTableQuery.ExecuteApiAsync(this, query, x => x, skip, limit, false);

        long? totalCount = dataTableQuery.TotalRowCount;
        // Reads the raw "filter" query string rather than the bound parameter; when it is
        // non-empty, the filtered count is reported instead of the total.
        if (!string.IsNullOrEmpty(Request.Query["filter"].ToString()))
        {
            totalCount = dataTableQuery.FilteredRowCount;
        }

        await AuditLogInformation(auditLog, apiKey, "GET", "BlacklistWindowsProcess");

        // The second value is the offset where the next page starts: skip 200 with limit 100 gives
        // 300.
        return Ok(new ApiGeneralReturn(totalCount, skip + limit, dataTableQuery.PagedRows));
    }

    #endregion


    #region Linux Process

    ///<summary>
    /// Creates a new linux process entry into IoClist
    ///
    ///</summary>
    [HttpPost("shared/blacklist/linuxProcess")]
    public async Task<IActionResult> CreateBlacklistEntryLinuxProcess([FromQuery] string? linuxProcess,
        [FromQuery] string? description)
    {
        bool isIpBlocked = await CheckIpIsBlockedAsync();
        if (isIpBlocked)
        {
            return Forbid();
        }

        AuditLog auditLog = CreateAuditLog();
        var apiKey = await GetApiKeyDto();

        // Same normalisation as the Windows create: null or blank names are rejected with a
        // Linux-specific message.
        linuxProcess = linuxProcess?.Trim() ?? string.Empty;

        if (string.IsNullOrEmpty(linuxProcess))
        {
            return BadRequest(new ApiResponse<string>("Linux Process can not be empty."));
        }

        // Shares the duplicate check with Windows entries because both kinds are stored in the
        // same IoCList.
        bool exist = await _context.IoCList.AnyAsync(x => x.Process == linuxProcess);
        if (exist)
        {
            return BadRequest(new ApiResponse<string>("Process already in the list."));
        }

        Guid? userId = apiKey.CreatedByUserId;
        if (userId.HasValue && userId == Guid.Empty)
        {
            return BadRequest(new ApiResponse<string>("API Key not found."));
        }

        var entry = new IoCListItem
        {
            Description = description,
            Process = linuxProcess,
            UserId = userId
        };

        await _context.IoCList.AddAsync(entry);
        await _context.SaveChangesAsync();

        await AuditLogInformation(auditLog, apiKey.Key, "POST", "IoClist");

        return Ok(new ApiResponse<string>("Blacklist linux process added successfully."));
    }


    ///<summary>
    /// Deletes a blacklist linux process entry
    ///
    ///</summary>
    [HttpDelete("shared/blacklist/linuxProcess/{sharedId}")]
    public async Task<IActionResult> DeleteSharedBlacklistLinuxProcess(Guid sharedId)
    {
        bool isIpBlocked = await CheckIpIsBlockedAsync();
        if (isIpBlocked)
        {
            return Forbid();
        }

        AuditLog auditLog = CreateAuditLog();
        var apiKey = GetApiKey();

        // As in the Windows delete, any IoCList item with this Id is found, whichever endpoint
        // created it.
        var item = await _context.IoCList.FirstOrDefaultAsync(x => x.Id == sharedId);

        if (item == null)
        {
            await AuditLogError(auditLog, apiKey);
            return NotFound(new ApiResponse<string>("IoCList linux process not found."));
        }

        _context.DeviceBlackAndWhitelist.RemoveRange(_context.DeviceBlackAndWhitelist.Where(x => x.IoCListItemId == sharedId));
        _context.GroupBlackAndWhitelist.RemoveRange(_context.GroupBlackAndWhitelist.Where(x => x.IoCListItemId == sharedId));
        await _context.SaveChangesAsync();

        _context.IoCList.Remove(item);
        await _context.SaveChangesAsync();

        await AuditLogInformation(auditLog, apiKey, "DELETE", "BlacklistLinuxProcess");

        return Ok(new ApiResponse<string>("IoCList linux process deleted successfully."));
    }


    ///<summary>
    /// Returns blaclisted linux processes
    ///
    ///</summary>
    [HttpGet("shared/blacklist/linuxProcess")]
    public async Task<IActionResult> GetSharedBlacklistLinuxProcess([FromQuery] string? filter, [FromQuery] int skip = 0,
        [FromQuery] int limit = 100)
    {
        bool isIpBlocked = await CheckIpIsBlockedAsync();
        if (isIpBlocked)
        {
            return Forbid();
        }

        AuditLog auditLog = CreateAuditLog();
        var apiKey = GetApiKey();

        if (!CheckLimitAndSkip(skip, limit, out var message))
        {
            await AuditLogError(auditLog, apiKey);
            return BadRequest(new ApiResponse<string>(message));
        }

        var query = _context.IoCList.AsNoTracking().ProjectTo<ApiSharedLinuxProcessDto>(_mapper.ConfigurationProvider);
        var dataTableQuery = await DataTableQuery.ExecuteApiAsync(this, query, x => x, skip, limit, false);

        long? totalCount = dataTableQuery.TotalRowCount;
        if (!string.IsNullOrEmpty(Request.Query["filter"].ToString()))
        {
            totalCount = dataTableQuery.FilteredRowCount;
        }

        // This read is audited under the name "IoClist", while the Windows read uses
        // "BlacklistWindowsProcess".
        await AuditLogInformation(auditLog, apiKey, "GET", "IoClist");

        return Ok(new ApiGeneralReturn(totalCount, skip + limit, dataTableQuery.PagedRows));
    }

    #endregion


    /// <summary>
    /// Every endpoint's record is typed as ApiKeyUsed in the ApiQueries domain and carries the
    /// caller's address in integer form.
    /// </summary>
    private AuditLog CreateAuditLog()
    {
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.ApiKeyUsed,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.ApiQueries
        };

        return auditLog;
    }

    private async Task AuditLogError(AuditLog auditLog, string? apiKey)
    {
        // Unlike AuditLogInformation, this replaces Details with the masked key instead of
        // appending to it.
        auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
        auditLog.Details = MaskApiKey(apiKey);
        await _context.CreateAuditLogAsync(auditLog, null, apiKey);
    }

    private async Task AuditLogInformation(AuditLog auditLog, string? apiKey, string methodName, string name)
    {
        try
        {
            // Appends in the form mask|method|name, e.g.
            // "****f123|DELETE|BlacklistWindowsProcess"; any text already in Details is kept
            // before it.
            auditLog.Details += $"{MaskApiKey(apiKey)}|{methodName}|{name}";
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            await _context.CreateAuditLogAsync(auditLog, null, apiKey);
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Hides all but the last four characters of a key before it goes into audit details.
    /// </summary>
    private static string? MaskApiKey(string? apiKey)
    {
        if (string.IsNullOrEmpty(apiKey))
        {
            return apiKey;
        }

        // "abcdef123" becomes "****f123"; a key of four characters or fewer, such as "ab12",
        // becomes "****", so none of it is shown.
        return apiKey.Length <= 4 ? "****" : "****" + apiKey[^4..];
    }

    private ValvarelOperatingSystemFlag GetOperatingSystemFromPlatform(DataContracts.ApiOperatingSystem platform)
    {
        // Windows7 maps to Windows6x, Windows10 maps to Windows62AndHigher, and every other
        // platform value maps to Other.
        switch (platform)
        {
            case DataContracts.ApiOperatingSystem.Windows7:
                return ValvarelOperatingSystemFlag.Windows6x;
            case DataContracts.ApiOperatingSystem.Windows10:
                return ValvarelOperatingSystemFlag.Windows62AndHigher;
            default:
                return ValvarelOperatingSystemFlag.Other;
        }
    }

    /// <summary>
    /// Checks run in order limit, then upper limit, then skip, so limit 0 with skip -5 reports only
    /// the limit message; message stays "" when all pass.
    /// </summary>
    private static bool CheckLimitAndSkip(int skipValue, int limitValue, out string message)
    {
        message = "";
        if (limitValue <= 0)
        {
            message = "Limit should be greater than 0";
            return false;
        }

        if (limitValue > 1000)
        {
            message = "Maximum limit value is 1000";
            return false;
        }

        if (skipValue < 0)
        {
            message = "Minimum skip value is 0";
            return false;
        }

        return true;
    }


    private string? GetApiKey()
    {
        // Returns the Name of the first identity authenticated as "ApiAuth", or null when the
        // request has no such identity.
        return User.Identities.FirstOrDefault(x => x.AuthenticationType == "ApiAuth")?.Name;
    }

    private async Task<ApiKeyDto> GetApiKeyDto()
    {
        string? key = GetApiKey();
        // With a null key, this looks for a token whose Token equals null.
        ApiAccessToken? tk = await _context.ApiAccessTokens.FirstOrDefaultAsync(x => x.Token == key);
        var result = new ApiKeyDto
        {
            Key = key,
            CreatedByUserId = tk == null ? Guid.Empty : tk.CreatedByUserId.Value
        };
        return result;
    }

    private async Task<bool> CheckIpIsBlockedAsync()
    {
        // Blocking is an exact match of the remote address against the stored IpAddress values.
        var ipAddress = this.GetRemoteIPAddress();

        BlockedIpAddress? blockEntity = await _context.BlockedIpAddresses.FirstOrDefaultAsync(x => x.IpAddress == ipAddress);
        return blockEntity != null;
    }

    /// <summary>
    /// Walks up the ParentId chain from parentGroup, one query per level, and returns the group in
    /// that chain whose ParentId equals mainId. For C under B under A with mainId A, C's parent is
    /// B, so B is loaded, and B's parent is A, so B is returned. The walk returns null once it
    /// reaches a group with no parent.
    /// </summary>
    private async Task<Group?> CheckIfItsParent(Group parentGroup, Guid? mainId)
    {
        if (parentGroup.ParentId != null)
        {
            // A null mainId never matches here, because ParentId is known to be non-null at this
            // point, so the walk runs to the root and returns null.
            if (parentGroup.ParentId == mainId)
            {
                return parentGroup;
            }

            var allGroups = await _context.Groups.FirstOrDefaultAsync(x => x.Id == parentGroup.ParentId);
            return await CheckIfItsParent(allGroups!, mainId);
        }

        return null;
    }
}
