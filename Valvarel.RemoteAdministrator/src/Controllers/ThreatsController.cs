/*
 * Serves authenticated, rate-limited GET endpoints under api/threats that list file and URL threat
 * records, summarise a single threat's detections, and queue an Excel export of threats. Every
 * action first resolves the signed-in user, runs the Threats page permission check and asks
 * UserHelper.CheckUserAdmin for admin and permitted flags. When the user is neither, results are
 * narrowed to the user's permitted group ids. List actions build SQL text with
 * ThreatSQLCommandsHelper, run it through GetModelFromQuery as ThreatDto rows, and sometimes union
 * the file and URL rows before DataTableQuery.ExecuteAsync shapes the response. Get and Get(id)
 * also look up partner group ids from the request; when there are any, they replace the user's own
 * groups as the filter.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Report;
using Valvarel.RemoteAdministrator.Security;
using Valvarel.RemoteAdministrator.Workflow;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Transactions;

namespace Valvarel.RemoteAdministrator.Controllers
{
    /// <summary>
    /// Requires an authenticated caller, routes under api/threats, hides the controller from API
    /// explorer output and applies the rate limiting policy named "default" to every action.
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public class ThreatsController : Controller
    {
        /// <summary>
        /// Shared by every action and handed to the helper classes, so all queries in one request
        /// run against the same context instance.
        /// </summary>
        readonly ValvarelDbContext _context;
        readonly IMapper _mapper;
        /// <summary>
        /// Read only by ExportExcell, for WebRootPath.
        /// </summary>
        readonly IWebHostEnvironment _hostingEnvironment;

        public ThreatsController(ValvarelDbContext context, IMapper mapper, IWebHostEnvironment hostingEnvironment)
        {
            _context = context;
            _mapper = mapper;
            this._hostingEnvironment = hostingEnvironment;
        }

        // GET api/threats
        [HttpGet]
        public async Task<IActionResult> Get()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            // Both the page and the sub-page argument are PageId.Threats, the same pair every
            // action in this controller passes.
            UserHelper.CheckUserPermission(_context, user, PageId.Threats, PageId.Threats);

            // The response carries a Message plus IsAdmin and IsPermitted; a non-empty Message is
            // turned into a 400 further down.
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            var partnerPermittedGroupIds = new List<Guid>();
            try
            {
                // The awaited result is cast to List<Guid> inside the try, so a failed cast, like
                // any failure of the lookup, becomes a 400 carrying the exception message.
                partnerPermittedGroupIds = (List<Guid>)await UserHelper.GetPartnerPermittedGroupsIds(_context, Request);
            }
            catch (Exception exp)
            {

                return BadRequest(exp.Message);
            }
            // This check runs after the partner lookup, so when both fail the caller sees the
            // partner lookup's message rather than the admin check's.
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }
            var isRestricted = !checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted;
            try
            {
                // With no partner groups, the user's own permitted groups are passed together with
                // isRestricted. An admin therefore gets isRestricted false even though the group
                // list is still supplied.
                if (partnerPermittedGroupIds == null || !partnerPermittedGroupIds.Any())
                {
                    var fileThreatsSQLCommand = ThreatSQLCommandsHelper.GetFileThreatsSQLCommands(_context, isRestricted, user.PermittedGroups.Select(x => x.GroupId).ToList(), ReportType.Undefined);
                    var urlThreatsSQLCommand = ThreatSQLCommandsHelper.GetUrlThreatsSQLCommands(_context, isRestricted, user.PermittedGroups.Select(x => x.GroupId).ToList(), ReportType.Undefined);

                    // The ThreatType argument tells the mapping which kind of threat the rows
                    // belong to, so the file and URL rows can share one ThreatDto shape.
                    var fileThreatsResult = _context.Database.GetModelFromQuery<ThreatDto>(fileThreatsSQLCommand, string.Empty, ThreatType.File);

                    var urlThreatsResult = _context.Database.GetModelFromQuery<ThreatDto>(urlThreatsSQLCommand, string.Empty, ThreatType.Url);

                    // LINQ Union removes items that compare equal under ThreatDto's default
                    // equality, so rows found by both queries are not returned twice when they
                    // compare equal.
                    var unionResult = fileThreatsResult.Union(urlThreatsResult);

                    // The identity projection x => x returns each ThreatDto unchanged; the
                    // controller itself is passed in along with the rows.
                    var result = await DataTableQuery.ExecuteAsync(this, unionResult, (x) => x);
                    return Ok(result);
                }
                else
                {
                    // In the partner branch the restriction flag is the literal true, so the
                    // partner group ids filter the rows even for an admin user.
                    var fileThreatsSQLCommand = ThreatSQLCommandsHelper.GetFileThreatsSQLCommands(_context, true, partnerPermittedGroupIds, ReportType.Undefined);
                    var urlThreatsSQLCommand = ThreatSQLCommandsHelper.GetUrlThreatsSQLCommands(_context, true, partnerPermittedGroupIds, ReportType.Undefined);

                    var fileThreatsResult = _context.Database.GetModelFromQuery<ThreatDto>(fileThreatsSQLCommand, string.Empty, ThreatType.File);
                    var urlThreatsResult = _context.Database.GetModelFromQuery<ThreatDto>(urlThreatsSQLCommand, string.Empty, ThreatType.Url);

                    var unionResult = fileThreatsResult.Union(urlThreatsResult);
                    var result = await DataTableQuery.ExecuteAsync(this, unionResult, (x) => x);
                    return Ok(result);
                }
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        /// <summary>
        /// Returns file threats only. It does no partner group lookup, so only the user's own
        /// permitted groups can narrow the result.
        /// </summary>
        [HttpGet("fileThreats")]
        public async Task<IActionResult> GetFileThreats()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Threats, PageId.Threats);

            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }
            var isRestricted = !checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted;
            // File Threats
            var sqlCommand = ThreatSQLCommandsHelper.GetFileThreatsSQLCommands(_context, isRestricted, user.PermittedGroups.Select(x => x.GroupId).ToList(), ReportType.Undefined);

            var queryResult = _context.Database.GetModelFromQuery<ThreatDto>(sqlCommand, string.Empty, ThreatType.File);

            var result = await DataTableQuery.ExecuteAsync(this, queryResult, (x) => x);
            return Ok(result);
        }

        [HttpGet("last30Days")]
        public async Task<IActionResult> GetLast30Days()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Threats, PageId.Threats);

            // Passed as the extra trailing argument to both GetModelFromQuery calls below,
            // alongside the last-30-days report types.
            var dateTime = GeneralVariables.GetThirtyDaysAgo();
            // True only when the user is neither admin nor otherwise permitted. It is passed in the same
            // argument position that Get uses for the restriction flag.
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            var isRestricted = !checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted;

            // File Threats
            var fileThreatsSQLCommand = ThreatSQLCommandsHelper.GetFileThreatsSQLCommands(_context, isRestricted, user.PermittedGroups.Select(x => x.GroupId).ToList(), ReportType.ThreatsLast30Days);

            // Url Threats
            var urlThreatsSQLCommand = ThreatSQLCommandsHelper.GetUrlThreatsSQLCommands(_context, isRestricted, user.PermittedGroups.Select(x => x.GroupId).ToList(), ReportType.FirewallThreatsLast30Days);

            var fileThreatsResult = _context.Database.GetModelFromQuery<ThreatDto>(fileThreatsSQLCommand, string.Empty, ThreatType.File, dateTime);

            var urlThreatsResult = _context.Database.GetModelFromQuery<ThreatDto>(urlThreatsSQLCommand, string.Empty, ThreatType.Url, dateTime);

            var unionResult = fileThreatsResult.Union(urlThreatsResult);
            // The full row count of the union is computed here and passed together with false,
            // whereas Get uses the shorter ExecuteAsync overload.
            var result = await DataTableQuery.ExecuteAsync(this, unionResult, (x) => x, unionResult.Count(), false);
            return Ok(result);
        }

        /// <summary>
        /// Same flow as GetLast30Days but for file threats only, built with
        /// ReportType.FileThreatsLast30Days.
        /// </summary>
        [HttpGet("fileThreatsLast30Days")]
        public async Task<IActionResult> GetFileThreatsLast30Days()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Threats, PageId.Threats);

            var dateTime = GeneralVariables.GetThirtyDaysAgo();
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            var isRestricted = !checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted;

            // File Threats
            var fileThreatsSQLCommand = ThreatSQLCommandsHelper.GetFileThreatsSQLCommands(_context, isRestricted, user.PermittedGroups.Select(x => x.GroupId).ToList(), ReportType.FileThreatsLast30Days);

            var queryResult = _context.Database.GetModelFromQuery<ThreatDto>(fileThreatsSQLCommand, string.Empty, ThreatType.File, dateTime);

            var result = await DataTableQuery.ExecuteAsync(this, queryResult, (x) => x, queryResult.Count(), false);
            return Ok(result);
        }

        /// <summary>
        /// The firewall list is the URL threat query with ReportType.Undefined and no date
        /// argument.
        /// </summary>
        [HttpGet("firewall")]
        public async Task<IActionResult> GetFirewallThreats()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Threats, PageId.Threats);
            
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            var isRestricted = !checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted;

            // Url Threats
            var urlThreatsSQLCommand = ThreatSQLCommandsHelper.GetUrlThreatsSQLCommands(_context, isRestricted, user.PermittedGroups.Select(x => x.GroupId).ToList(), ReportType.Undefined);

            var queryResult = _context.Database.GetModelFromQuery<ThreatDto>(urlThreatsSQLCommand, string.Empty, ThreatType.Url);

            var result = await DataTableQuery.ExecuteAsync(this, queryResult, (x) => x, queryResult.Count(), false);
            return Ok(result);
        }

        /// <summary>
        /// URL threats only, with the same date argument and FirewallThreatsLast30Days report type
        /// that GetLast30Days uses for its URL half.
        /// </summary>
        [HttpGet("firewall/last30Days")]
        public async Task<IActionResult> GetLast30DaysFirewallThreats()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Threats, PageId.Threats);

            var dateTime = GeneralVariables.GetThirtyDaysAgo();
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            var isRestricted = !checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted;

            // Url Threats
            var urlThreatsSQLCommand = ThreatSQLCommandsHelper.GetUrlThreatsSQLCommands(_context, isRestricted, user.PermittedGroups.Select(x => x.GroupId).ToList(), ReportType.FirewallThreatsLast30Days);

            var queryResult = _context.Database.GetModelFromQuery<ThreatDto>(urlThreatsSQLCommand, string.Empty, ThreatType.Url, dateTime);

            var result = await DataTableQuery.ExecuteAsync(this, queryResult, (x) => x, queryResult.Count(), false);
            return Ok(result);
        }

        // GET api/threats/5
        [HttpGet("{id}")]
        public async Task<IActionResult> Get(Guid id)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Threats, PageId.Threats);

            // Parsed from the query string into a nullable bool; only an explicit true selects the
            // short response further down, and a missing or unparsable value falls through to the
            // full summary.
            var isQueryLoaded = ObjectParser.ParseBoolean(this.Request.Query["isQueryLoaded"]);

            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }

            // The admin check has already run, so a failing admin check returns 400 before an
            // unknown id can return 404.
            var threat = await _context.Threats.FirstOrDefaultAsync(x => x.Id == id);
            if (threat == null)
            {
                return NotFound();
            }
            // This is still an unexecuted query; the group filters added below compose into it
            // before FirstOrDefault sends it to the database.
            var fileThreat = _context.FileScanLogEntries.Include(x => x.Agent).ThenInclude(x => x.Device).AsNoTracking().Where(x => x.ThreatId == threat.Id);
            var partnerPermittedGroupIds = new List<Guid>();
            try
            {
                // The partner lookup comes after the threat lookup, so an unknown id gets 404 even
                // when the partner lookup would have failed.
                partnerPermittedGroupIds = (List<Guid>)await UserHelper.GetPartnerPermittedGroupsIds(_context, Request);
            }
            catch (Exception exp)
            {

                return BadRequest(exp.Message);
            }
            if (partnerPermittedGroupIds == null || !partnerPermittedGroupIds.Any())
            {
                if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
                {
                    // The device-id query stays unexecuted here, so its Contains below becomes a
                    // subquery in the same SQL statement.
                    var devices = _context.Devices.AsNoTracking().Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture)).Select(x => x.Id);
                    var groupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
                    // Because && binds tighter than ||, an entry passes when its device has a
                    // group in the user's list, or when its device id is in the device set from
                    // ExpressionHelper.
                    fileThreat = fileThreat.Where(x => x.Agent.Device.GroupId != null && groupIds.Contains(x.Agent.Device.GroupId.Value) || devices.Contains(x.Agent.DeviceId));
                }
            }
            else
            {
                // Partner groups filter the entries whatever the user's admin status, matching the
                // list endpoint's partner branch.
                var devices = _context.Devices.AsNoTracking().Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, partnerPermittedGroupIds, user?.Culture)).Select(x => x.Id);
                fileThreat = fileThreat.Where(x => x.Agent.Device.GroupId != null && partnerPermittedGroupIds.Contains(x.Agent.Device.GroupId.Value) || devices.Contains(x.Agent.DeviceId));
            }
            // No ordering is applied, so the entry chosen for fingerprint and size is whichever
            // matching row the database returns first.
            var fileScanLogEntry = fileThreat.FirstOrDefault();

            // The short response: a file threat yields the chosen entry's Fingerprint and Size, or
            // an empty 200 when the user can see no entry. Any other threat type yields an empty
            // 200.
            if (isQueryLoaded.HasValue && isQueryLoaded.Value)
            {
                if (threat.ThreatType == ThreatType.File)
                {
                    if (fileScanLogEntry == null)
                    {
                        return Ok();
                    }
                    return Ok(new
                    {
                        fileScanLogEntry.Fingerprint,
                        Size = fileScanLogEntry.Size
                    });
                }
                else
                {
                    return Ok();
                }
            }

            switch (threat.ThreatType)
            {
                case ThreatType.File:
                    {
                        // The entry query is rebuilt with the same filters as above. Here the
                        // device ids are loaded into a list first, so Contains sends the id values
                        // rather than a subquery.
                        var fileThreat2 = _context.FileScanLogEntries.Include(x => x.Agent).ThenInclude(x => x.Device).AsNoTracking().Where(x => x.ThreatId == threat.Id);
                        if (partnerPermittedGroupIds == null || !partnerPermittedGroupIds.Any())
                        {
                            if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
                            {
                                var devices = _context.Devices.AsNoTracking().Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture)).Select(x => x.Id).ToList();
                                var groupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
                                fileThreat2 = fileThreat2.Where(x => x.Agent.Device.GroupId != null && groupIds.Contains(x.Agent.Device.GroupId.Value) || devices.Contains(x.Agent.DeviceId));
                            }
                        }
                        else
                        {
                            var devices = _context.Devices.AsNoTracking().Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, partnerPermittedGroupIds, user?.Culture)).Select(x => x.Id).ToList();
                            fileThreat2 = fileThreat2.Where(x => x.Agent.Device.GroupId != null && partnerPermittedGroupIds.Contains(x.Agent.Device.GroupId.Value) || devices.Contains(x.Agent.DeviceId));
                        }
                        // Each of Min, Max and the two Counts runs as its own database query.
                        // Selecting ThreatId does not change EventCount, which is simply the
                        // number of visible entries. For example, entries from agents A, A and B
                        // give EventCount 3 and AgentCount 2.
                        var query = new
                        {
                            MinDetectedAt = fileThreat2.Min(x => x.DetectedAt),
                            MaxDetectedAt = fileThreat2.Max(x => x.DetectedAt),
                            ThreatName = threat.Name,
                            EventCount = fileThreat2.Select(x => x.ThreatId).Count(),
                            AgentCount = fileThreat2.Select(x => x.AgentId).Distinct().Count(),
                            Fingerprint = fileScanLogEntry?.Fingerprint,
                            Size = fileScanLogEntry?.Size
                        };
                        return Ok(query);
                    }
                case ThreatType.Url:
                    {
                        // Same filtering as the file branch but over URL scan entries, with the
                        // device ids left as a query. The summary has no Fingerprint or Size.
                        var urlThreat = _context.UrlScanLogEntries.Include(x => x.Agent).ThenInclude(x => x.Device).AsNoTracking().Where(x => x.ThreatId == threat.Id);
                        if (partnerPermittedGroupIds == null || !partnerPermittedGroupIds.Any())
                        {
                            if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
                            {
                                var devices = _context.Devices.AsNoTracking().Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture)).Select(x => x.Id);
                                var groupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
                                urlThreat = urlThreat.Where(x => x.Agent.Device.GroupId != null && groupIds.Contains(x.Agent.Device.GroupId.Value) || devices.Contains(x.Agent.DeviceId));
                            }
                        }
                        else
                        {
                            var devices = _context.Devices.AsNoTracking().Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, partnerPermittedGroupIds, user?.Culture)).Select(x => x.Id);
                            urlThreat = urlThreat.Where(x => x.Agent.Device.GroupId != null && partnerPermittedGroupIds.Contains(x.Agent.Device.GroupId.Value) || devices.Contains(x.Agent.DeviceId));
                        }
                        var query = new
                        {
                            MinDetectedAt = urlThreat.Min(x => x.DetectedAt),
                            MaxDetectedAt = urlThreat.Max(x => x.DetectedAt),
                            ThreatName = threat.Name,
                            EventCount = urlThreat.Select(x => x.ThreatId).Count(),
                            AgentCount = urlThreat.Select(x => x.AgentId).Distinct().Count()
                        };
                        return Ok(query);
                    }
                // Threat types other than File and Url get an empty 200.
                default:
                    return Ok();
            }
        }

        [HttpGet("exportExcel")]
        public async Task<IActionResult> ExportExcell()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Threats, PageId.Threats);
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }

            string webRootPath = _hostingEnvironment.WebRootPath;
            string filter = this.Request.Query["filter"];
            // A missing filter becomes an empty string; otherwise it is lowercased with invariant
            // casing before it is handed to the exporter.
            filter = string.IsNullOrEmpty(filter) ? string.Empty : filter.ToLowerInvariant();
            // Only the exact value "en" selects English; any other culture, including null, gives
            // Turkish.
            var culture = user?.Culture == "en" ? Language.English : Language.Turkish;
            var taskName = ServerTaskHelper.GenerateFileName(culture, ReportType.Threats, ReportExportType.Excel, false, GraphicalReportType.Undefined, "");
            // An empty generated name marks the task Failed and a message in the chosen language
            // is attached below. The task is still saved and the export is still scheduled.
            var status = string.IsNullOrEmpty(taskName) ? ServerTaskStatus.Failed : ServerTaskStatus.Waiting;

            var message = string.Empty;

            if (string.IsNullOrEmpty(taskName))
            {
                message = culture == Language.English ? "Task name not assigned" : "Görev adı atanmamış";
            }

            var serverTask = ServerTaskHelper.CreateServerTask(taskName, status, ServerTaskType.Report, message);

            await _context.ServerTasks.AddAsync(serverTask);
            // The task row is saved before scheduling, so the delayed job can refer to it by
            // serverTask.Id.
            await _context.SaveChangesAsync();

            var reportCreation = new ReportCreation
            {
                ReportType = ReportType.Threats,
                Culture = culture
            };
            // Admins and permitted users leave GroupIds unset. Everyone else gets the export
            // limited to their own permitted groups; partner groups are not consulted here.
            if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
            {
                reportCreation.GroupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
            }
            // The export runs about five seconds later, outside this request. It captures only the
            // task id and name, the ReportCreation and the filter, not the request or this
            // controller's context.
            WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(5), async () =>
            {
                await ExcelExporter.Export(serverTask.Id, reportCreation, serverTask.Name, filter);
            });

            // Returns 200 as soon as the task is queued, without the task id; the export's outcome
            // is not part of this response.
            return Ok();
        }

        /// <summary>
        /// Nested data shape pairing a Guid Key with an AffectedCount and a Name.
        /// </summary>
        public class AffectedDevice
        {
            public Guid Key { get; set; }
            public int AffectedCount { get; set; }
            public string Name { get; set; }
        }
    }
}
