/*
 * Serves the scan logs of one device to an authorized, rate-limited caller. Get checks the
 * caller's permission for the Devices page, reads the deviceId query parameter, and loads that
 * device with its agents. It then builds one query over the scan logs of all its agents, projects
 * it to ScanLogDto and returns what DataTableQuery.ExecuteAsync produces.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Controllers
{
    using Microsoft.EntityFrameworkCore;

    [Authorize]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public class ScanLogsController : Controller
    {
        private readonly ValvarelDbContext _context;
        private readonly IMapper _mapper;

        public ScanLogsController(ValvarelDbContext context, IMapper mapper)
        {
            _context = context;
            _mapper = mapper;
        }

        [HttpGet]
        public async Task<IActionResult> Get()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Devices, PageId.Undefined);

            var query = _context.ScanLogs
                .AsNoTracking();

            var deviceIdQuery = this.Request.Query["deviceId"].ToString();
            var deviceId = ObjectParser.ParseGuid(deviceIdQuery);
            // A missing or unparseable deviceId gives 404, the same as an unknown device.
            if (deviceId == null)
                return this.NotFound();

            var deviceQuery = _context.Devices
                .Include(x => x.Agents)
                .ThenInclude(x => x.ScanLogs)
                .Where(x => x.Id == deviceId)
                .FirstOrDefaultAsync();

            var device = await deviceQuery;
            if (device == null)
                return this.NotFound();

            // A device without agents returns 200 with no body rather than an empty table.
            if (device.Agents.Count == 0)
                return this.Ok();

            // The first agent narrows the base query and each later agent adds its logs by Union,
            // so agents A and B give A's logs union B's logs, with duplicate rows dropped.
            var isFirst = true;
            foreach (var deviceAgent in device.Agents)
            {
                if (isFirst)
                {
                    query = query.Where(x => x.AgentId == deviceAgent.Id);
                    isFirst = false;
                }
                else
                {
                    query = query.Union(_context.ScanLogs.Where(x => x.AgentId == deviceAgent.Id));
                }
            }

            // ProjectTo does the mapping inside the query, so entities are not loaded and then
            // mapped in memory.
            var mappedQuery = query.ProjectTo<ScanLogDto>(_mapper.ConfigurationProvider);

            var result = await DataTableQuery.ExecuteAsync(this, mappedQuery, x => x, false);

            return Ok(result);
        }
    }
}
