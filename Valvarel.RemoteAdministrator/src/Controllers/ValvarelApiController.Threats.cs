/*
 * Serves read-only, paged API queries over scan detections and scan logs, filtered by agent, by
 * device, or not at all. Every action follows the same sequence. First an IP block check can end
 * the request with Forbid. Then an audit log is created, the API key is read and skip/limit are
 * validated. Finally an untracked EF Core query is built, projected through AutoMapper, and handed
 * to DataTableQuery.ExecuteApiAsync for paging. Each early exit after the block check records an
 * error on the audit log, and each success records a GET entry before returning counts and rows
 * wrapped in ApiGeneralReturn.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Common.Security;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using static Valvarel.RemoteAdministrator.Models.DataContracts.ValvarelApiDto;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class ValvarelApiController : Controller
    {
        /// <summary>
        /// Gets a paged data set with detections (threats) that are associated with an agent and optionally apply filters.
        /// </summary>
        /// <param name="agentId">Agent GUID.</param>
        /// <param name="filter">Filters for the result set.</param>
        /// <param name="skip">0-based output offset. (default = 0).</param>
        /// <param name="limit">Total number of records to be return in this call. (default = 100).</param>
        /// <param name="threatType">Threat type.</param>
        [HttpGet("threats/{agentId}/agent")]
        public async Task<IActionResult> GetThreats(Guid agentId, [FromQuery] string filter, [FromQuery] int skip = 0, [FromQuery] int limit = 100, [FromQuery] ThreatType threatType = ThreatType.File)
        {
            // A blocked caller is turned away before the audit log is created, so this rejection
            // writes no audit entry from this method.
            var blocked = await CheckIpIsBlockedAsync();
            if (blocked)
                return Forbid();

            var auditLog = CreateAuditLog();

            var apiKey = GetApiKey();

            // On failure CheckLimitAndSkip supplies the message that becomes the body of the 400
            // response; the audit error is written first so the log reflects the rejected call.
            if (!CheckLimitAndSkip(skip, limit, out string validationMessage))
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>(validationMessage));
            }

            // Stays null only until the switch assigns it; the default branch returns, so every
            // path that reaches the query execution below has a value.
            IQueryable<ApiThreats> queryable = null;
            switch (threatType)
            {
                // File is the default threat type and covers both file scan entries and URL scan
                // entries for the agent, not file entries alone.
                case ThreatType.File:

                    IQueryable<ApiThreats> resultsFile = _context.FileScanLogEntries
                        .Include(x => x.Agent.Device)
                        .Where(x => x.AgentId == agentId)
                        .AsNoTracking()
                        .ProjectTo<ApiThreats>(_mapper.ConfigurationProvider);

                    IQueryable<ApiThreats> resultsUrl = _context.UrlScanLogEntries
                        .Include(x => x.Agent.Device)
                        .Where(x => x.AgentId == agentId)
                        .AsNoTracking()
                        .ProjectTo<ApiThreats>(_mapper.ConfigurationProvider);

                    // Concat translates to UNION ALL, so rows are appended without removing
                    // duplicates; both sides project to the same ApiThreats shape, which is what
                    // lets them combine.
                    queryable = resultsFile.Concat(resultsUrl);
                    break;

                // Network threats are read from the file scan entries and narrowed by the entry's
                // Threat.ThreatType rather than taken from a separate set.
                case ThreatType.NetworkThreat:
                    queryable = _context.FileScanLogEntries
                        .Include(x => x.Agent.Device)
                        .Where(x => x.AgentId == agentId && x.Threat.ThreatType == ThreatType.NetworkThreat)
                        .AsNoTracking()
                        .ProjectTo<ApiThreats>(_mapper.ConfigurationProvider);
                    break;

                case ThreatType.Url:
                    queryable = _context.UrlScanLogEntries
                        .Include(x => x.Agent.Device)
                        .Where(x => x.AgentId == agentId)
                        .AsNoTracking()
                        .ProjectTo<ApiThreats>(_mapper.ConfigurationProvider);
                    break;

                // Any other enum value, including an undefined number bound from the query string,
                // is rejected with a bare 400 that carries no message.
                default:
                    await AuditLogError(auditLog, apiKey);
                    return BadRequest();
            }

            // The identity selector x => x passes rows through unchanged, because the projection
            // to ApiThreats has already been applied to the query; skip and limit are handed on
            // for paging.
            var dataTableQuery =
                await DataTableQuery.ExecuteApiAsync<ApiThreats, ApiThreats>(this, queryable, x => x, skip, limit);

            long? totalCount = dataTableQuery.TotalRowCount;

            // The raw query string is checked rather than the bound parameter. When filter is
            // present and non-empty the filtered count is reported, otherwise the unfiltered
            // total.
            if (!string.IsNullOrEmpty(Request.Query["filter"].ToString()))
                totalCount = dataTableQuery.FilteredRowCount;

            await AuditLogInformation(auditLog, apiKey, "GET", "Threats");
            // The second argument is skip + limit, the offset just past the requested page: skip
            // 200 with limit 100 gives 300.
            return Ok(new ApiGeneralReturn(totalCount, skip + limit, dataTableQuery.PagedRows));
        }

        /// <summary>
        /// Gets a paged data set with detections (threats) that are associated with a device and optionally apply filters.
        /// </summary>
        /// <param name="deviceId">Device GUID.</param>
        /// <param name="filter">Filters for the result set.</param>
        /// <param name="skip">0-based output offset. (default = 0).</param>
        /// <param name="limit">Total number of records to be return in this call. (default = 100).</param>
        /// <param name="threatType">Threat type.</param>
        [HttpGet("threats/{deviceId}/device")]
        public async Task<IActionResult> GetThreatsForDevice(Guid deviceId, [FromQuery] string filter, [FromQuery] int skip = 0, [FromQuery] int limit = 100, [FromQuery] ThreatType threatType = ThreatType.File)
        {
            var blocked = await CheckIpIsBlockedAsync();
            if (blocked)
                return Forbid();

            var auditLog = CreateAuditLog();

            var apiKey = GetApiKey();

            if (!CheckLimitAndSkip(skip, limit, out string validationMessage))
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>(validationMessage));
            }

            IQueryable<ApiThreats> queryable = null;
            switch (threatType)
            {
                case ThreatType.File:

                    // Same branches as GetThreats, but matching through each entry's
                    // Agent.DeviceId, so entries from every agent on the device are included.
                    IQueryable<ApiThreats> resultsFile = _context.FileScanLogEntries
                        .Include(x => x.Agent.Device)
                        .Where(x => x.Agent.DeviceId == deviceId)
                        .AsNoTracking()
                        .ProjectTo<ApiThreats>(_mapper.ConfigurationProvider);

                    IQueryable<ApiThreats> resultsUrl = _context.UrlScanLogEntries
                        .Include(x => x.Agent.Device)
                        .Where(x => x.Agent.DeviceId == deviceId)
                        .AsNoTracking()
                        .ProjectTo<ApiThreats>(_mapper.ConfigurationProvider);

                    queryable = resultsFile.Concat(resultsUrl);
                    break;

                case ThreatType.NetworkThreat:
                    // Only file scan entries whose threat is a network threat, here taken across
                    // all of the device's agents.
                    queryable = _context.FileScanLogEntries
                        .Include(x => x.Agent.Device)
                        .Where(x => x.Agent.DeviceId == deviceId && x.Threat.ThreatType == ThreatType.NetworkThreat)
                        .AsNoTracking()
                        .ProjectTo<ApiThreats>(_mapper.ConfigurationProvider);
                    break;

                case ThreatType.Url:
                    queryable = _context.UrlScanLogEntries
                        .Include(x => x.Agent.Device)
                        .Where(x => x.Agent.DeviceId == deviceId)
                        .AsNoTracking()
                        .ProjectTo<ApiThreats>(_mapper.ConfigurationProvider);
                    break;

                default:
                    await AuditLogError(auditLog, apiKey);
                    return BadRequest();
            }

            var dataTableQuery =
                await DataTableQuery.ExecuteApiAsync<ApiThreats, ApiThreats>(this, queryable, x => x, skip, limit);

            long? totalCount = dataTableQuery.TotalRowCount;

            if (!string.IsNullOrEmpty(Request.Query["filter"].ToString()))
                totalCount = dataTableQuery.FilteredRowCount;

            await AuditLogInformation(auditLog, apiKey, "GET", "Threats");
            return Ok(new ApiGeneralReturn(totalCount, skip + limit, dataTableQuery.PagedRows));
        }

        /// <summary>
        /// Gets a paged data set with scanlogs for a device (across all agents for that device is exists).
        /// </summary>
        /// <param name="deviceId">Device GUID.</param>
        /// <param name="filter">Filters for the result set.
        /// </param>
        /// <param name="skip">0-based output offset. (default = 0).</param>
        /// <param name="limit">Total number of records to be return in this call. (default = 100).</param>
        [HttpGet("scanlogs/{deviceId}")]
        public async Task<IActionResult> GetScanLogsWithDevice(Guid deviceId, [FromQuery] string filter, [FromQuery] int skip = 0, [FromQuery] int limit = 100)
        {
            var blocked = await CheckIpIsBlockedAsync();
            if (blocked)
                return Forbid();

            var auditLog = CreateAuditLog();

            var apiKey = GetApiKey();

            if (!CheckLimitAndSkip(skip, limit, out string validationMessage))
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>(validationMessage));
            }

            // Agents are loaded with the device because the scan log query below is built from
            // their ids in memory.
            var device = await _context.Devices
                .Include(x => x.Agents)
                .FirstOrDefaultAsync(x => x.Id == deviceId);

            // An unknown device id yields a 400 with a message, the same status used for
            // validation failures.
            if (device == null)
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>($"Device not found."));
            }

            // A device with no agents is rejected instead of returning an empty page. This also
            // ensures the loop below narrows the query at least once; otherwise the whole ScanLogs
            // set would be paged.
            if (device.Agents.Count == 0)
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>($"Agent not found for device."));
            }

            // Query from database.
            var result = _context.ScanLogs.AsNoTracking();

            // The first agent narrows the base query with Where, and each further agent adds a
            // Union with its own query. For agents A, B and C this gives the rows of A, then union
            // B, then union C. Union removes duplicate rows, unlike the Concat used for threats.
            var isFirst = true;
            foreach (var deviceAgent in device.Agents)
            {
                if (isFirst)
                {
                    // Each foreach iteration captures its own deviceAgent variable, so every
                    // lambda keeps its own agent id when the query is translated later.
                    result = result.Where(x => x.AgentId == deviceAgent.Id);
                    isFirst = false;
                }
                else
                    result = result.Union(_context.ScanLogs.Where(x => x.AgentId == deviceAgent.Id));
            }

            // Projection to ApiScanLogs is applied to the combined query, so the union is mapped
            // once rather than per agent.
            var dataTableQuery =
                await DataTableQuery.ExecuteApiAsync<ApiScanLogs, ApiScanLogs>(this, result.ProjectTo<ApiScanLogs>(_mapper.ConfigurationProvider), x => x, skip, limit);

            long? totalCount = dataTableQuery.TotalRowCount;

            if (!string.IsNullOrEmpty(Request.Query["filter"].ToString()))
                totalCount = dataTableQuery.FilteredRowCount;

            await AuditLogInformation(auditLog, apiKey, "GET", "Scanlogs");
            return Ok(new ApiGeneralReturn(totalCount, skip + limit, dataTableQuery.PagedRows));
        }

        /// <summary>
        /// Gets a paged data set with all scanlogs.
        /// </summary>
        /// <param name="filter">Filters for the result set.
        /// </param>
        /// <param name="skip">0-based output offset. (default = 0).</param>
        /// <param name="limit">Total number of records to be return in this call. (default = 100).</param>
        [HttpGet("scanlogs")]
        public async Task<IActionResult> GetAllScanLogs([FromQuery] string filter, [FromQuery] int skip = 0, [FromQuery] int limit = 100)
        {
            // Same guard sequence as the other actions; with no device or agent lookup, only the
            // block check and the paging validation can stop this request.
            var blocked = await CheckIpIsBlockedAsync();
            if (blocked)
                return Forbid();

            var auditLog = CreateAuditLog();

            var apiKey = GetApiKey();

            if (!CheckLimitAndSkip(skip, limit, out string validationMessage))
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>(validationMessage));
            }

            // Query from database.
            var result = _context.ScanLogs.AsNoTracking();

            // No Where is applied, so every scan log is eligible and paging is left entirely to
            // ExecuteApiAsync.
            var dataTableQuery =
                await DataTableQuery.ExecuteApiAsync<ApiScanLogs, ApiScanLogs>(this, result.ProjectTo<ApiScanLogs>(_mapper.ConfigurationProvider), x => x, skip, limit);

            long? totalCount = dataTableQuery.TotalRowCount;

            if (!string.IsNullOrEmpty(Request.Query["filter"].ToString()))
                totalCount = dataTableQuery.FilteredRowCount;

            await AuditLogInformation(auditLog, apiKey, "GET", "Scanlogs");
            // The count choice matches the other actions, and the second value is again skip +
            // limit.
            return Ok(new ApiGeneralReturn(totalCount, skip + limit, dataTableQuery.PagedRows));
        }
    }
}
