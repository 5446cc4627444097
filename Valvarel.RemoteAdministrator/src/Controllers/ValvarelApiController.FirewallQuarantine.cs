/*
 * Exposes an API surface over the database for firewall rules, quarantined files and the shared
 * URL whitelist: listing, fetching and creating rules, listing quarantine entries and sending
 * quarantine tasks to agents, and adding or deleting whitelist URLs. Every action first returns
 * Forbid when CheckIpIsBlockedAsync reports a block, then builds an audit log and resolves the API
 * key, writing an audit error on most rejections and an information entry before success. All
 * actions share the injected _context and _mapper. The two list actions validate skip and limit,
 * project entities to DTOs and page them through DataTableQuery.ExecuteApiAsync.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using static Valvarel.RemoteAdministrator.Models.DataContracts.ValvarelApiDto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using System.Data;

namespace Valvarel.RemoteAdministrator.Controllers;

public partial class ValvarelApiController : Controller
{
    #region Firewall Rules
    [HttpGet("firewallRules")]
    public async Task<IActionResult> GetFirewallRules([FromQuery] string filter, [FromQuery] int skip = 0, [FromQuery] int limit = 100)
    {
        if (await CheckIpIsBlockedAsync())
            return Forbid();

        var auditLog = CreateAuditLog();
        var apiKey = GetApiKey();

        if (!CheckLimitAndSkip(skip, limit, out var message))
        {
            await AuditLogError(auditLog, apiKey);
            return BadRequest(new ApiResponse<string>(message));
        }

        // Read-only query, since the rows are only projected and returned, never saved.
        var query = _context.PFRules.AsNoTracking();

        // Rules created by the user named GeneralVariables.DefaultRemoteAdmin are left out of the
        // listing; if no such user exists, every rule is returned.
        var admin = await _context.Users.FirstOrDefaultAsync(x => x.Name == GeneralVariables.DefaultRemoteAdmin);
        if (admin is not null)
            query = query.Where(x => x.CreatedByUserId != admin.Id);

        var dbQuery = query.ProjectTo<ApiPFRuleResponseDto>(_mapper.ConfigurationProvider);

        // The identity selector leaves the projected DTOs unchanged; ExecuteApiAsync applies the
        // paging and supplies both the total and the filtered row counts.
        var dataTableQuery = await DataTableQuery.ExecuteApiAsync(this, dbQuery, x => x, skip, limit);

        long? totalCount = dataTableQuery.TotalRowCount;

        // The raw query string is checked rather than the bound parameter, so the filtered count
        // is reported whenever a non-empty filter value is present in the request.
        if (!string.IsNullOrEmpty(Request.Query["filter"].ToString()))
            totalCount = dataTableQuery.FilteredRowCount;

        await AuditLogInformation(auditLog, apiKey, "GET", "FirewallRules");
        // The second value is skip + limit, e.g. skip 200 and limit 100 give 300.
        return Ok(new ApiGeneralReturn(totalCount, skip + limit, dataTableQuery.PagedRows));
    }

    [HttpGet("firewallRules/{id}")]
    public async Task<IActionResult> GetFirewallRule(Guid id)
    {
        if (await CheckIpIsBlockedAsync())
            return Forbid();

        var auditLog = CreateAuditLog();
        var apiKey = GetApiKey();

        // Device and group entries are loaded eagerly so they are available when the entity is
        // mapped to PFRuleDto.
        var rule = await _context.PFRules
            .Include(x => x.DevicePFRuleEntries)
            .Include(x => x.GroupPFRuleEntries)
            .FirstOrDefaultAsync(x => x.Id == id);

        // A missing rule is answered with BadRequest, not NotFound.
        if (rule is null)
        {
            await AuditLogError(auditLog, apiKey);
            return BadRequest(new ApiResponse<string>("Firewall rule not found"));
        }

        var result = _mapper.Map<PFRuleDto>(rule);

        await AuditLogInformation(auditLog, apiKey, "GET", "FirewallRules");
        return Ok(new ApiResponse<PFRuleDto>(result));
    }
    
    [HttpPost("firewallRules/new")]
    public async Task<IActionResult> CreateFirewallRule([FromBody] ApiPFRuleDto pFRuleDto)
    {
        if (await CheckIpIsBlockedAsync())
            return Forbid();

        var auditLog = CreateAuditLog();
        var apiKey = await GetApiKeyDto();
        var apiCreatedByUserId = apiKey.CreatedByUserId;

        // This rejection returns before any audit entry is written.
        if (apiCreatedByUserId == Guid.Empty)
            return BadRequest(new ApiResponse<string>("API Key not found."));

        if (pFRuleDto is null)
        {
            await AuditLogError(auditLog, apiKey.Key);
            return BadRequest(new ApiResponse<string>("Value not found"));
        }

        // Only an exactly empty name is rejected here.
        if (pFRuleDto.Name == string.Empty)
        {
            await AuditLogError(auditLog, apiKey.Key);
            return BadRequest(new ApiResponse<string>("Name can not be empty."));
        }

        // Undefined gets its own message; any other value outside Allow and Block is rejected as
        // incorrect.
        if (pFRuleDto.PFRuleActionType == PFRuleActionType.Undefined)
        {
            await AuditLogError(auditLog, apiKey.Key);
            return BadRequest(new ApiResponse<string>("Action should be defined."));
        }
        else if (pFRuleDto.PFRuleActionType != PFRuleActionType.Allow && pFRuleDto.PFRuleActionType != PFRuleActionType.Block)
        {
            await AuditLogError(auditLog, apiKey.Key);
            return BadRequest(new ApiResponse<string>("Action value must be entered correctly."));
        }

        if (pFRuleDto.PFRuleDirectionType == PFRuleDirectionType.Undefined)
        {
            await AuditLogError(auditLog, apiKey.Key);
            return BadRequest(new ApiResponse<string>("Direction should be defined."));
        }
        else if (pFRuleDto.PFRuleDirectionType != PFRuleDirectionType.Inbound && pFRuleDto.PFRuleDirectionType != PFRuleDirectionType.Outbound
            && pFRuleDto.PFRuleDirectionType != PFRuleDirectionType.InboundAndOutbound)
        {
            await AuditLogError(auditLog, apiKey.Key);
            return BadRequest(new ApiResponse<string>("Direction value must be entered correctly."));
        }

        if (pFRuleDto.PFRuleProtocolType == PFRuleProtocolType.Undefined)
        {
            await AuditLogError(auditLog, apiKey.Key);
            return BadRequest(new ApiResponse<string>("Protocol should be defined."));
        }
        else if (pFRuleDto.PFRuleProtocolType != PFRuleProtocolType.Tcp && pFRuleDto.PFRuleProtocolType != PFRuleProtocolType.Udp
            && pFRuleDto.PFRuleProtocolType != PFRuleProtocolType.Icmp && pFRuleDto.PFRuleProtocolType != PFRuleProtocolType.Icmpv6
            && pFRuleDto.PFRuleProtocolType != PFRuleProtocolType.All)
        {
            await AuditLogError(auditLog, apiKey.Key);
            return BadRequest(new ApiResponse<string>("Protocol value must be entered correctly."));
        }

        // A null or empty port list is accepted; otherwise every port must fall in 1 to 65535, and
        // the first bad one rejects the whole request.
        if(pFRuleDto.LocalPorts != null && pFRuleDto.LocalPorts.Count > 0)
        {
            foreach(var port in pFRuleDto.LocalPorts)
            {
                if (port == 0 || port < 0 || port > 65535)
                {
                    await AuditLogError(auditLog, apiKey.Key);
                    return BadRequest(new ApiResponse<string>("Local port value must be entered correctly."));
                }    
            }
        }

        if (pFRuleDto.RemotePorts != null && pFRuleDto.RemotePorts.Count > 0)
        {
            foreach (var port in pFRuleDto.RemotePorts)
            {
                if (port == 0 || port < 0 || port > 65535)
                {
                    await AuditLogError(auditLog, apiKey.Key);
                    return BadRequest(new ApiResponse<string>("Remote port value must be entered correctly."));
                }
            }
        }

        // An ordinal of 0 means append after the highest one, e.g. existing ordinals 1 to 5 give
        // 6, and an empty table gives 1.
        if (pFRuleDto.Ordinal == 0)
        {
            var lastPFRule = _context.PFRules.OrderByDescending(x => x.Ordinal).FirstOrDefault();
            if (lastPFRule is null)
            {
                pFRuleDto.Ordinal = 1;
            }
            else
            {
                pFRuleDto.Ordinal = lastPFRule.Ordinal + 1;
            }
        }
        else
        {
            // When the requested ordinal is already taken, that rule and every rule above it move
            // up by one, e.g. inserting at 3 with rules 1 to 5 turns 3, 4, 5 into 4, 5, 6. An
            // unused ordinal is kept as given with no shift.
            var currentPFRule = _context.PFRules.FirstOrDefault(x => x.Ordinal == pFRuleDto.Ordinal);
            if (currentPFRule is not null)
            {
                var pFRuleList = _context.PFRules.Where(x => x.Ordinal >= currentPFRule.Ordinal);
                foreach (var pFRuleItem in pFRuleList)
                {
                    // These rows are tracked, so the increments are written by the
                    // SaveChangesAsync call below, together with the new rule.
                    pFRuleItem.Ordinal++;
                }
            }
        }

        // Id, adding type and creator are set after mapping, so they override whatever the mapper
        // produced.
        var pFRule = _mapper.Map<PFRule>(pFRuleDto);

        pFRule.PFRuleAddingType = PFRuleAddingType.ApiAdded;
        // The Id must be set before the entry lists below, because each entry copies pFRule.Id.
        pFRule.Id = Guid.NewGuid();
        pFRule.CreatedByUserId = apiCreatedByUserId;
        
        if(pFRuleDto.SelectedDevices != null && pFRuleDto.SelectedDevices.Any())
        {
            // Every selected device must have an agent. The first device without one rejects the
            // request before any entry or rule is added to the context.
            foreach(var deviceId in pFRuleDto.SelectedDevices)
            {
                var agent = _context.Agents.FirstOrDefault(x => x.DeviceId == deviceId);
                if (agent == null)
                {
                    await AuditLogError(auditLog, apiKey.Key);
                    return BadRequest(new ApiResponse<string>($"A task cannot be assigned because the agent is not installed on the {deviceId} device."));
                }
            }

            // One link row per selected device, all pointing at the new rule.
            var devEntries = pFRuleDto.SelectedDevices.Select(x => new DevicePFRuleEntry
            {
                DeviceId = x,
                PFRuleId = pFRule.Id
            });

            await _context.DevicePFRuleEntries.AddRangeAsync(devEntries);
        }
        
        // Group ids are linked without the existence check applied to devices.
        if(pFRuleDto.SelectedGroups != null && pFRuleDto.SelectedGroups.Any())
        {
            var groupEntries = pFRuleDto.SelectedGroups.Select(x => new GroupPFRuleEntry
            {
                GroupId = x,
                PFRuleId = pFRule.Id
            });
            
            await _context.GroupPFRuleEntries.AddRangeAsync(groupEntries);
        }

        await _context.PFRules.AddAsync(pFRule);
        // A single save commits the rule, its device and group links and any ordinal shifts
        // together.
        await _context.SaveChangesAsync();

        await AuditLogInformation(auditLog, apiKey.Key, "POST", "FirewallRules");
        return Ok(new ApiResponse<string>($"Created new firewall rule succesfully."));
    }
    #endregion

    #region Quarantined Files
    [HttpGet("quarantinedFiles")]
    public async Task<IActionResult> GetQuarantineFiles([FromQuery] string filter, [FromQuery] int skip = 0, [FromQuery] int limit = 100)
    {
        if (await CheckIpIsBlockedAsync())
            return Forbid();

        var auditLog = CreateAuditLog();
        var apiKey = GetApiKey();

        if (!CheckLimitAndSkip(skip, limit, out var message))
        {
            await AuditLogError(auditLog, apiKey);
            return BadRequest(new ApiResponse<string>(message));
        }

        // Only scan log entries whose action is Quarantine count as quarantined files.
        var dbQuery = _context.FileScanLogEntries
            .Where(x => x.Action == ScanAction.Quarantine)
            .AsNoTracking()
            .ProjectTo<ApiThreats>(_mapper.ConfigurationProvider);

        var dataTableQuery = await DataTableQuery.ExecuteApiAsync(this, dbQuery, x => x, skip, limit);

        long? totalCount = dataTableQuery.TotalRowCount;

        if (!string.IsNullOrEmpty(Request.Query["filter"].ToString()))
            totalCount = dataTableQuery.FilteredRowCount;

        await AuditLogInformation(auditLog, apiKey, "GET", "QuarantinedFiles");
        return Ok(new ApiGeneralReturn(totalCount, skip + limit, dataTableQuery.PagedRows));
    }

    [HttpPost("quarantinedFiles/{id}/{quarantineAction}")]
    public async Task<IActionResult> ManageQuarantineFile(Guid id, QuarantineAction quarantineAction)
    {
        if (await CheckIpIsBlockedAsync())
            return Forbid();

        var auditLog = CreateAuditLog();
        var apiKey = GetApiKey();

        // The id must belong to an entry that is still marked Quarantine; otherwise the request is
        // rejected.
        var fileScanLogEntry = await _context.FileScanLogEntries
            .FirstOrDefaultAsync(x => x.Action == ScanAction.Quarantine && x.Id == id);

        // An Undefined action is rejected here with the same message as a missing entry.
        if (fileScanLogEntry is null || quarantineAction == QuarantineAction.Undefined)
        {
            await AuditLogError(auditLog, apiKey);
            return BadRequest(new ApiResponse<string>("Quarantine not found"));
        }

        var suggestedAction = ScanAction.Undefined;

        // Restore and Delete map to the matching scan actions, and AddToWhiteList maps to
        // NoAction; any other value leaves suggestedAction as Undefined.
        switch (quarantineAction)
        {
            case QuarantineAction.Restore:
                suggestedAction = ScanAction.Restore;
                break;

            case QuarantineAction.Delete:
                suggestedAction = ScanAction.Delete;
                break;

            case QuarantineAction.AddToWhiteList:
                suggestedAction = ScanAction.NoAction;
                break;
        }

        // Catches enum values not handled by the switch above.
        if (suggestedAction == ScanAction.Undefined)
        {
            await AuditLogError(auditLog, apiKey);
            return BadRequest(new ApiResponse<string>("Bad QuarantineAction type"));
        }

        // The chosen action and the entry's UniqueId travel to the agent as a JSON string in the
        // task parameters.
        var quarantineTaskParameter = new QuarantineActionDto
        {
            SuggestedAction = suggestedAction,
            UniqueId = fileScanLogEntry.UniqueId
        };

        var quarantinejSonString = JsonConvert.SerializeObject(quarantineTaskParameter);

        // The task goes only to the agent that reported this quarantine entry.
        var quarantineActionTaskSendList = new Guid[] { fileScanLogEntry.AgentId };
        var quarantineActionTask = new TaskSubmissionDto
        {
            AgentId = fileScanLogEntry.AgentId,
            QuarantineId = id,
            Type = AgentTaskType.Quarantine,
            Parameters = quarantinejSonString
        };

        // The response only confirms that the task was submitted; the quarantine action itself is
        // carried out by the agent.
        await TaskHelper.InsertTaskInternal(_context, Request, quarantineActionTask, quarantineActionTaskSendList);

        await AuditLogInformation(auditLog, apiKey, "POST", "QuarantinedFiles");
        return Ok(new ApiResponse<string>("Quarantine task sent succesfully."));
    }
    #endregion

    #region Shared
    [HttpPost("shared/whitelist/url")]
    public async Task<IActionResult> CreateWhitelistEntry([FromQuery] string url, [FromQuery] string description)
    {
        if (await CheckIpIsBlockedAsync())
            return Forbid();

        var auditLog = CreateAuditLog();
        var apiKey = await GetApiKeyDto();

        // Surrounding whitespace is removed and a null URL becomes empty, so the duplicate checks
        // below compare the trimmed value.
        url = url?.Trim() ?? string.Empty;

        // This rejection and the two duplicate checks below return without an audit entry.
        if (string.IsNullOrEmpty(url))
            return BadRequest(new ApiResponse<string>("Url can not be empty."));

        // A URL present in the IoC list cannot be whitelisted; matching is exact on the trimmed
        // string.
        var existsInIocList = await _context.IoCList.AnyAsync(x => x.Url == url);
        if (existsInIocList)
            return BadRequest(new ApiResponse<string>("Url already in the IoClist."));

        var existsInExistingList = await _context.UrlWhitelist.AnyAsync(x => x.Url == url);
        if (existsInExistingList)
            return BadRequest(new ApiResponse<string>("Url already in the list."));

        // The key's owner becomes the entry's UserId; an empty id rejects the request.
        var apiCreatedByUserId = apiKey.CreatedByUserId;
        if (apiCreatedByUserId == Guid.Empty)
            return BadRequest(new ApiResponse<string>("API Key not found."));

        var entry = new UrlWhitelistEntry
        {
            Description = description,
            Url = url,
            UserId = apiCreatedByUserId
        };

        await _context.UrlWhitelist.AddAsync(entry);
        await _context.SaveChangesAsync();

        await AuditLogInformation(auditLog, apiKey.Key, "POST", "WhitelistUrl");
        return Ok(new ApiResponse<string>($"Whitelist url added successfully."));
    }

    [HttpDelete("shared/whitelist/url/{sharedId}")]
    public async Task<IActionResult> DeleteSharedWhitelistURL(Guid sharedId)
    {
        if (await CheckIpIsBlockedAsync())
            return Forbid();

        var auditLog = CreateAuditLog();
        var apiKey = GetApiKey();

        // Only an existing whitelist entry can be deleted; otherwise NotFound is returned.
        var item = await _context.UrlWhitelist.FirstOrDefaultAsync(x => x.Id == sharedId);

        if (item is null)
        {
            await AuditLogError(auditLog, apiKey);
            return NotFound(new ApiResponse<string>("Whitelist url not found."));
        }

        // Device and group links that reference the entry are removed and committed first, so the
        // entry row is no longer referenced when it is removed.
        _context.DeviceBlackAndWhitelist.RemoveRange(_context.DeviceBlackAndWhitelist
            .Where(x => x.UrlWhitelistEntryId == sharedId));
        _context.GroupBlackAndWhitelist.RemoveRange(_context.GroupBlackAndWhitelist
            .Where(x => x.UrlWhitelistEntryId == sharedId));
        await _context.SaveChangesAsync();

        // The entry itself is removed in a second save, after its links are gone.
        _context.UrlWhitelist.Remove(item);
        await _context.SaveChangesAsync();

        await AuditLogInformation(auditLog, apiKey, "DELETE", "WhitelistUrl");
        return Ok(new ApiResponse<string>("Whitelist url deleted successfully."));
    }
    #endregion
}
