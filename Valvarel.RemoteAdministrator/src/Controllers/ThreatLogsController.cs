/*
 * Serves the threat-log grid of an administration API. The main GET lists file-scan and URL-scan
 * log entries for one device, for one threat, or for all devices, and ExportExcel queues a
 * background Excel report. A second GET lists the entries that belong to one scan log. Each action
 * first resolves the signed-in user and asks UserHelper whether they are admin or permitted. Other
 * users only see rows from devices in their permitted groups, or from partner groups when the
 * request carries them. Large result sets go through hand-written SQL paged with OFFSET/FETCH, and
 * the rest are built as IQueryable and passed, together with the controller, to
 * DataTableQuery.ExecuteAsync to build the response.
 */
using System.Linq.Expressions;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Web;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Workflow;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Controllers
{
    /// <summary>
    /// Every action requires an authenticated user, is hidden from the API explorer and is
    /// throttled by the "default" rate-limiting policy.
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public class ThreatLogsController : Controller
    {
        /// <summary>
        /// The one context used by every query and passed to the helpers, so all reads within a
        /// request share its connection and tracking state.
        /// </summary>
        private readonly ValvarelDbContext _context;
        private readonly Microsoft.AspNetCore.Hosting.IHostingEnvironment _hostingEnvironment;
        /// <summary>
        /// Its ConfigurationProvider drives the ProjectTo calls, which turn the
        /// entity-to-ThreatLogTableDto mapping into part of the SQL query instead of mapping loaded
        /// entities in memory.
        /// </summary>
        private readonly IMapper _mapper;

        public ThreatLogsController(ValvarelDbContext context, Microsoft.AspNetCore.Hosting.IHostingEnvironment hostingEnvironment, IMapper mapper)
        {
            _context = context;
            _mapper = mapper;
            _hostingEnvironment = hostingEnvironment;
        }

        /// <summary>
        /// Picks one of three listings from the query string. A deviceId wins over a threatId, and
        /// with neither it lists all logs filtered by threatType. Each branch applies its own
        /// access scoping before paging.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Get()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUser(_context, user);

            // A non-empty Message means the admin lookup failed, and the request ends with 400
            // carrying that message. IsAdmin and IsPermitted from this response gate every scoping
            // decision below.
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
                return BadRequest(checkUserAdminResponse.Message);

            var deviceId = Request.Query["deviceId"].ToString().ParseGuid();
            var threatId = Request.Query["threatId"].ToString().ParseGuid();
            // skip and limit default to 0 and 25 when missing or not numeric, so a bare request
            // returns the first 25 rows.
            var skip = Request.Query["skip"].ToString().ParseInt() ?? 0;
            var limit = Request.Query["limit"].ToString().ParseInt() ?? 25;
            var order = Request.Query["order"].ToString();
            var totalCount = 0;
            var filter = Request.Query["filter"].ToString();
            // An empty threatType means All. Otherwise the name is parsed case-insensitively, so
            // "url" and "Url" both work. A numeric string such as "7" parses even when it matches
            // no defined value, and such a value later reaches a default switch case and returns
            // 400.
            var threatType = string.IsNullOrEmpty(Request.Query["threatType"].ToString()) ? ThreatType.All : (ThreatType)Enum.Parse(typeof(ThreatType), Request.Query["threatType"].ToString(), true);
            // A leading '-' selects descending order. For example, "-detectedAt" gives
            // orderDescending = true and order = "DetectedAt" after the first letter is
            // upper-cased.
            var orderDescending = order.Length > 0 && order[0] == '-';
            order = orderDescending ? order.Substring(1) : order;
            order = order.Length > 0 ? order.FirstCharToUpper() : order;
            // order is later pasted into raw ORDER BY clauses, so only letters, digits and
            // underscores are kept. An empty value also fails the pattern, because "+" needs at
            // least one character, and falls back to DetectedAt.
            if (!Regex.IsMatch(order, "^[A-Za-z0-9_]+$"))
                order = "DetectedAt";

            List<Guid> partnerPermittedGroupIds = [];
            try
            {
                // The cast requires the helper's result to be a List<Guid> at run time. A failed
                // cast, or any exception from the helper, is caught and returned as 400 with the
                // exception message.
                partnerPermittedGroupIds = (List<Guid>)await UserHelper.GetPartnerPermittedGroupsIds(_context, Request);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }

            // Device listing: both scan tables are counted first, because the count decides
            // between the raw SQL path and the LINQ union.
            if (deviceId.HasValue)
            {
                IQueryable<ThreatLogDto> deviceQuery = null;
                IEnumerable<ThreatLogDto> sqlQuery = null;
                
                totalCount = _context.FileScanLogEntries
                    .Where(x => x.Agent.DeviceId == deviceId)
                    .Select(x => x.Id)
                    .Count();

                totalCount += _context.UrlScanLogEntries
                    .Where(x => x.Agent.DeviceId == deviceId)
                    .Select(x => x.Id)
                    .Count();
                
                // The device is looked up only after counting, so an unknown deviceId costs two
                // count queries before ending in 404.
                var device = await _context.Devices
                    .Where(x => x.Id == deviceId).FirstOrDefaultAsync();

                if (device == null)
                    return NotFound();
                    
                // A restricted user may see the device if its group is one of their permitted
                // groups or if it is among the devices selected by ExpressionHelper for those
                // groups. A user with no permitted groups gets false from Any and receives
                // NotAuthorized.
                if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
                {
                    var devices = _context
                        .Devices
                        .AsNoTracking()
                        .Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture))
                        .Select(x => x.Id);

                    bool authorized = user.PermittedGroups.Any(x => x.GroupId == device.GroupId ||  devices.Contains(device.Id));

                    if (!authorized)
                        return BadRequest("NotAuthorized");
                }

                // Above 10,000 combined rows the page is cut in SQL, so only limit rows are read.
                if (IsOverTenThousand(totalCount))
                {
                    // Turns the validated column into an ORDER BY term. For example, "-DetectedAt"
                    // becomes "DetectedAt desc", while "DetectedAt" stays ascending.
                    order = order + (orderDescending ? " desc" : "");
                    // Combines both tables with UNION ALL, marks file rows with ThreatType 0 and
                    // URL rows with 1 and gives URL rows an empty Location. Threat name and agent
                    // type come from correlated subqueries. Only the rows between skip and skip +
                    // limit are returned, for example rows 50 to 74 for skip 50 and limit 25.
                    var totalQueryString = $@"
                        SELECT 
                            Id,
                            Location,
                            DetectedAt,
                            ThreatId,
                            AgentId,
                            (SELECT Name FROM Threats WHERE Id = ThreatId) AS ThreatName,
                            (SELECT Type FROM Agents WHERE Id = AgentId) AS AgentType,
                            ThreatType,
                            Action
                        FROM (
                            SELECT 
                                Id,
                                Location,
                                DetectedAt,
                                ThreatId,
                                AgentId,
                                ThreatType = 0,
                                Action
                            FROM FileScanLogEntries
                            WHERE (SELECT DeviceId FROM Agents WHERE Id = AgentId) = '{device.Id}'
        
                            UNION ALL
        
                            SELECT 
                                Id,
                                Location = '',
                                DetectedAt,
                                ThreatId,
                                AgentId,
                                ThreatType = 1,
                                Action
                            FROM UrlScanLogEntries
                            WHERE (SELECT DeviceId FROM Agents WHERE Id = AgentId) = '{device.Id}'
                        ) AS CombinedLogEntries
                        ORDER BY {order}
                        OFFSET {skip} ROWS FETCH NEXT {limit} ROWS ONLY";
                    
                    // sqlQuery holds only the requested page, because the OFFSET/FETCH clause is
                    // inside the SQL.
                    sqlQuery = _context.Database.GetModelFromQuery<ThreatLogDto>(totalQueryString, "");
                }
                else
                {
                    // Below the threshold both tables are projected to the same ThreatLogDto shape
                    // and joined with Union. DeviceId and DeviceName are taken from the device
                    // already loaded rather than joined per row.
                    deviceQuery = _context.FileScanLogEntries
                        .Include(x => x.Agent)
                        .Include(x => x.Threat)
                        .Where(x => x.Agent.DeviceId == deviceId.Value)
                        .Select(x => new ThreatLogDto
                        {
                            Id = x.Id,
                            ThreatType = ThreatType.File,
                            Location = x.Location,
                            ThreatId = x.ThreatId,
                            ThreatName = x.Threat.Name,
                            AgentId = x.AgentId,
                            DeviceId = device.Id,
                            DeviceName = device.Name,
                            DetectedAt = x.DetectedAt,
                            AgentType = x.Agent.Type,
                            Action = x.Action
                        })
                        .Union(_context.UrlScanLogEntries
                            .Include(x => x.Agent)
                            .Include(x => x.Threat)
                            .Where(x => x.Agent.DeviceId == deviceId.Value)
                            .Select(x => new ThreatLogDto
                            {
                                Id = x.Id,
                                ThreatType = ThreatType.Url,
                                Location = "",
                                AgentId = x.AgentId,
                                ThreatId = x.ThreatId,
                                ThreatName = x.Threat.Name,
                                DeviceId = device.Id,
                                DeviceName = device.Name,
                                DetectedAt = x.DetectedAt,
                                AgentType = x.Agent.Type,
                                Action = x.Action
                            }));
                }

                if (sqlQuery == null && deviceQuery == null)
                    return Ok();
                
                // Exactly one of the two sources was built above, and whichever is non-null is
                // handed to the shared paging and response builder.
                var resultReadQuery = await DataTableQuery.ExecuteAsync(this, sqlQuery ?? deviceQuery, x => x);
                return Ok(resultReadQuery);
            }
            // Threat listing: the threat must exist, and the user must pass the page permission
            // check for the Threats page.
            if (threatId.HasValue)
            {
                var threat = await _context.Threats
                    .Where(x => x.Id == threatId).FirstOrDefaultAsync();

                if (threat == null)
                    return NotFound();
                
                UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Threats, null);
                
                // File threats return from inside this block, so the URL code after it runs only
                // for threats of other types.
                if (threat.ThreatType == ThreatType.File)
                {
                    // There are three scopes. Without partner groups, admin or permitted users see
                    // every entry for the threat and restricted users see their permitted groups.
                    // With partner groups, those groups apply whatever the user's admin status.
                    if (partnerPermittedGroupIds == null || !partnerPermittedGroupIds.Any())
                    {
                        if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
                        {
                            var devices = _context
                                .Devices
                                .AsNoTracking()
                                .Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture))
                                .Select(x => x.Id);

                            // The group ids are turned into a list so the Contains inside the
                            // query can be translated to SQL.
                            var groupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
                            totalCount = await _context.FileScanLogEntries
                                .AsNoTracking()
                                .Include(x => x.Agent)
                                .ThenInclude(x => x.Device)
                                .Where(x => 
                                    x.ThreatId == threatId && 
                                    x.Agent.Device.GroupId != null && groupIds.Contains(x.Agent.Device.GroupId.Value) ||
                                    devices.Contains(x.Agent.DeviceId))
                                .Select(x => x.Id)
                                .CountAsync();
                        }
                        else
                        {
                            totalCount = await _context.FileScanLogEntries
                                .Where(x => x.ThreatId == threatId)
                                .Select(x => x.Id)
                                .CountAsync();
                        }
                    }
                    else
                    {
                        var devices = _context
                            .Devices
                            .AsNoTracking()
                            .Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, partnerPermittedGroupIds, user?.Culture))
                            .Select(x => x.Id);
                        totalCount = await _context.FileScanLogEntries
                            .AsNoTracking()
                            .Include(x => x.Agent)
                            .ThenInclude(x => x.Device)
                            .Where(x => 
                                x.ThreatId == threatId && 
                                x.Agent.Device.GroupId != null && partnerPermittedGroupIds.Contains(x.Agent.Device.GroupId.Value) ||
                                devices.Contains(x.Agent.DeviceId))
                            .Select(x => x.Id)
                            .CountAsync();
                    }
                    
                    // A threat with no visible file entries returns an empty 200 instead of an
                    // empty grid payload.
                    if (totalCount == 0)
                        return Ok();

                    if (IsOverTenThousand(totalCount))
                    {
                        
                        order = order + (orderDescending ? " desc" : "");

                        // Reads the file entries for this threat with device, group, size and
                        // fingerprint. The size and fingerprint feed the whitelist check, and the
                        // device and group details come from nested subqueries.
                        var queryFilterString = $@"
                            SELECT 
                                Id,
                                (SELECT DeviceId FROM Agents WHERE Id = AgentId) AS DeviceId,
                                Location,
                                DetectedAt,
                                Size,
                                Fingerprint,
                                (SELECT Type FROM Agents WHERE Id = AgentId) AS AgentType,
                                (SELECT Name FROM Devices WHERE Id = (SELECT DeviceId FROM Agents WHERE Id = AgentId)) AS DeviceName,
                                (SELECT Id FROM Devices WHERE Id = (SELECT DeviceId FROM Agents WHERE Id = AgentId)) AS DeviceId,
                                (SELECT GroupId FROM Devices WHERE Id = (SELECT DeviceId FROM Agents WHERE Id = AgentId)) AS GroupId,
                                Action
                            FROM FileScanLogEntries 
                            WHERE ThreatId = '{threat.Id}'";
                        
                        // In the raw SQL path a restricted user with no permitted groups is
                        // refused outright. Otherwise a group condition built by ExpressionHelper
                        // is appended to the WHERE clause.
                        if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
                        {
                            if (!user.PermittedGroups.Any())
                                return BadRequest("NotAuthorized");
                            
                            queryFilterString += ExpressionHelper.CreateWhereCondition(_context, 
                                user.PermittedGroups.ToList(), true);
                        }

                        // With a filter, every matching row is loaded without paging and checked
                        // against the whitelist. The full list and its count are then given to
                        // DataTableQuery.
                        if (filter.Length > 0)
                        {
                            var filterQuery = _context.Database.GetModelFromQuery<ThreatLogQueryMiniDto>(queryFilterString, "").ToList();

                            filterQuery.ForEach(x =>
                            {
                                // Makes one whitelist lookup per loaded row, so N rows cost N
                                // lookups.
                                x.IsWhitelisted = WhiteListHelper.IsFileWhitelisted(_context, x.Fingerprint, x.Size, x.DeviceId);
                            });
                            
                            var mappingFilterResult = await DataTableQuery.ExecuteAsync(this, filterQuery, x => x,
                                filterQuery.Count());
                            
                            return Ok(mappingFilterResult);
                        }
                        else
                        {
                            // Without a filter, only one page is fetched, ordered by the validated
                            // column.
                            queryFilterString += $"order by {order}" +
                                                 $" offset {skip} rows fetch next {limit} rows only";
                            
                            var queryFile = _context.Database.GetModelFromQuery<ThreatLogQueryMiniDto>(queryFilterString, "").ToList();

                            queryFile.ForEach(x =>
                            {
                                x.IsWhitelisted = WhiteListHelper.IsFileWhitelisted(_context, x.Fingerprint, x.Size, x.DeviceId);
                            });
                     
                            // The counts are overwritten with the value computed earlier, because
                            // the list holds just one page. For example, with 25,000 matching rows
                            // and limit 25 the list has 25 rows, but both counts report 25,000.
                            var mappingResult = await DataTableQuery.ExecuteAsync(this, queryFile, x => x,
                                totalCount, true);
                            mappingResult.TotalRowCount = totalCount;
                            mappingResult.FilteredRowCount = totalCount;
                            
                            return Ok(mappingResult);
                        }
                    }
                    else
                    {
                        // Below the threshold the same three-way scoping is applied to a LINQ
                        // query that stays deferred until DataTableQuery runs it.
                        var threatQuery = _context.FileScanLogEntries
                            .AsNoTracking()
                            .Include(x=> x.Agent)
                            .ThenInclude(x=> x.Device)
                            .Where(x => x.ThreatId == threat.Id);

                        if (partnerPermittedGroupIds == null || !partnerPermittedGroupIds.Any())
                        {    
                            if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
                            {
                                var devices = _context
                                    .Devices
                                    .AsNoTracking()
                                    .Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture))
                                    .Select(x => x.Id);

                                var groupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
                                threatQuery = threatQuery.Where(x => 
                                    x.Agent.Device.GroupId != null && groupIds.Contains(x.Agent.Device.GroupId.Value) ||
                                    devices.Contains(x.Agent.DeviceId));
                            }
                        }
                        else
                        {
                            var devices = _context
                                .Devices
                                .AsNoTracking()
                                .Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, partnerPermittedGroupIds, user?.Culture))
                                .Select(x => x.Id);
                            threatQuery = threatQuery.Where(x => 
                                x.Agent.Device.GroupId != null && partnerPermittedGroupIds.Contains(x.Agent.Device.GroupId.Value) ||
                                devices.Contains(x.Agent.DeviceId));
                        }
                    
                        // IsWhitelisted calls a C# helper inside the final Select. EF Core runs
                        // such a call on the client for each materialized row, while the remaining
                        // columns come from SQL.
                        var fileScanLogDtoQuery = threatQuery
                            .Select(x => new ThreatLogMiniDto
                                 {
                                     Id = x.Id,
                                     DeviceId = x.Agent.DeviceId,
                                     Location = x.Location,
                                     DetectedAt = x.DetectedAt,
                                     AgentType = x.Agent.Type,
                                     DeviceName = x.Agent.Device.Name,
                                     ThreatType = ThreatType.File,
                                     AgentId = x.AgentId,
                                     GroupId = x.Agent.Device.GroupId,
                                     IsWhitelisted = WhiteListHelper.IsFileWhitelisted(_context, x.Fingerprint, x.Size, x.Agent.DeviceId),
                                     Action = x.Action
                                 });
                        
                        var resultReadQuery = await DataTableQuery.ExecuteAsync(this, fileScanLogDtoQuery, x => x);
                        return Ok(resultReadQuery);
                    }
                }

                // URL threats are matched to a URL whitelist entry whose Url equals the threat
                // name. anyDeviceWhitelist becomes true when that entry is linked to any device
                // list or, if none, to any group list. The group lookup is skipped once a device
                // link is found.
                var urlWhitelist = await _context.UrlWhitelist.FirstOrDefaultAsync(x => x.Url == threat.Name);
                var anyDeviceWhitelist = false;
                if (urlWhitelist != null)
                {
                    bool anyDevice = await _context.DeviceBlackAndWhitelist
                        .AnyAsync(x => x.UrlWhitelistEntryId == urlWhitelist.Id);

                    if (!anyDevice)
                        anyDevice = await _context.GroupBlackAndWhitelist
                            .AnyAsync(x => x.UrlWhitelistEntryId == urlWhitelist.Id);

                    anyDeviceWhitelist = anyDevice;
                }
                
                // Applies the same scoping rules as the file branch, this time to URL entries of
                // the threat.
                var urlQuery = _context.UrlScanLogEntries
                    .AsNoTracking()
                    .Include(x => x.Agent)
                    .ThenInclude(x => x.Device)
                    .Where(x => x.ThreatId == threat.Id);

                if (partnerPermittedGroupIds == null || !partnerPermittedGroupIds.Any())
                {    
                    if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
                    {
                        var devices = _context
                            .Devices
                            .AsNoTracking()
                            .Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture))
                            .Select(x => x.Id);

                        var groupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
                        urlQuery = urlQuery.Where(x => 
                            x.Agent.Device.GroupId != null && groupIds.Contains(x.Agent.Device.GroupId.Value) ||
                            devices.Contains(x.Agent.DeviceId));
                    }
                }
                else
                {
                    var devices = _context
                        .Devices
                        .AsNoTracking()
                        .Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, partnerPermittedGroupIds, user?.Culture))
                        .Select(x => x.Id);
                    urlQuery = urlQuery.Where(x => 
                        x.Agent.Device.GroupId != null && partnerPermittedGroupIds.Contains(x.Agent.Device.GroupId.Value) ||
                        devices.Contains(x.Agent.DeviceId));
                }

                
                // Rows are marked as not whitelisted when no whitelist entry matched the threat
                // name. Otherwise the helper is asked per row with the entry id, the row's device
                // and the any-device flag, which is evaluated on the client as in the file branch.
                var urlScanLogDtoQuery = urlQuery
                    .Select(x => new ThreatLogMiniDto
                    {
                        Id = x.Id,
                        ThreatType = ThreatType.Url,
                        DeviceId = x.Agent.DeviceId,
                        Location = "",
                        DetectedAt = x.DetectedAt,
                        AgentType = x.Agent.Type,
                        DeviceName = x.Agent.Device.Name,
                        AgentId = x.AgentId,
                        IsWhitelisted = urlWhitelist != null ? WhiteListHelper.IsUrlWhitelisted(_context, urlWhitelist.Id, x.Agent.DeviceId, anyDeviceWhitelist) : false,
                        Action = x.Action
                    });
                
                var urlResultReadQuery = await DataTableQuery.ExecuteAsync(this, urlScanLogDtoQuery, x => x);
                return Ok(urlResultReadQuery);
            }

            // Overall listing, with neither deviceId nor threatId given. Every case below except
            // the raw SQL one assigns query, which is paged at the end of the method.
            IQueryable<ThreatLogTableDto> query = null;
            
            if (partnerPermittedGroupIds == null || !partnerPermittedGroupIds.Any())
            {
                if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
                {
                    // Restricted users get each table narrowed by a where-expression built for
                    // their groups. A null expression leaves that table unfiltered.
                    var fileQuery = _context.FileScanLogEntries
                        .AsNoTracking().AsQueryable();

                    var urlQuery = _context.UrlScanLogEntries
                        .AsNoTracking().AsQueryable();
                    
                    var groupIds = user.PermittedGroups.Select(x => x.GroupId);
                    if (groupIds != null)
                    {
                        var expressionFileScanLogEntry =
                            ExpressionHelper.FileScanLogEntryCreateWhereExpressionForGroupId(_context,
                                groupIds,
                                user?.Culture);
                        
                        if (expressionFileScanLogEntry != null)
                        {
                            fileQuery = fileQuery.Where(expressionFileScanLogEntry);
                        }

                        var expressionUrlScanLogEntry =
                            ExpressionHelper.UrlScanLogEntryCreateWhereExpressionForGroupId(_context,
                                groupIds,
                                user?.Culture);
                        
                        if (expressionUrlScanLogEntry != null)
                        {
                            urlQuery = urlQuery.Where(expressionUrlScanLogEntry);
                        }
                    }

                    // All uses Concat, which maps to UNION ALL, so file and URL rows are appended
                    // without removing duplicates.
                    switch (threatType)
                    {
                        case ThreatType.All:
                            query = fileQuery
                                .ProjectTo<ThreatLogTableDto>(_mapper.ConfigurationProvider)
                                .Concat(urlQuery.ProjectTo<ThreatLogTableDto>(_mapper.ConfigurationProvider));
                            break;
                        case ThreatType.File:
                            query = fileQuery.ProjectTo<ThreatLogTableDto>(_mapper.ConfigurationProvider);
                            break;
                        case ThreatType.Url:
                            query = urlQuery.ProjectTo<ThreatLogTableDto>(_mapper.ConfigurationProvider);
                            break;
                        default:
                            return BadRequest();
                    }
                }
                else
                {
                // Admin or permitted users without partner groups see every entry. The All case is
                // answered by raw SQL instead of the mapped query.
                switch (threatType)
                    {
                        case ThreatType.All:
                            // Joins agents and devices and left-joins threats, so rows with a
                            // missing threat still appear with a null ThreatName. It always sorts
                            // newest first whatever order was requested and pages with skip and
                            // limit. The NOLOCK hints read without taking shared locks.
                            var queryString = $@"
SELECT *
FROM (
    SELECT 
        f.Id,
        a.DeviceId,
        d.Name AS DeviceName,
        f.ThreatId,
        t.Name AS ThreatName,
        f.DetectedAt,
        f.Action,
        f.CreationTime,
        f.Location
    FROM FileScanLogEntries f WITH (NOLOCK)
    INNER JOIN Agents a WITH (NOLOCK) ON f.AgentId = a.Id
    INNER JOIN Devices d WITH (NOLOCK) ON a.DeviceId = d.Id
    LEFT JOIN Threats t WITH (NOLOCK) ON f.ThreatId = t.Id

    UNION ALL

    SELECT 
        u.Id,
        a.DeviceId,
        d.Name AS DeviceName,
        u.ThreatId,
        t.Name AS ThreatName,
        u.DetectedAt,
        u.Action,
        u.CreationTime,
        NULL AS Location
    FROM UrlScanLogEntries u WITH (NOLOCK)
    INNER JOIN Agents a WITH (NOLOCK) ON u.AgentId = a.Id
    INNER JOIN Devices d WITH (NOLOCK) ON a.DeviceId = d.Id
    LEFT JOIN Threats t WITH (NOLOCK) ON u.ThreatId = t.Id
) AS Combined
ORDER BY Combined.DetectedAt DESC
OFFSET {skip} ROWS FETCH NEXT {limit} ROWS ONLY;";
        
                            try
                            {
                                var queryFile = _context.Database
                                    .GetModelFromQuery<ThreatLogTableDto>(queryString);

                                // Despite their names these hold plain counts, awaited one after
                                // the other. For example, 8,000 file rows plus 4,500 URL rows give
                                // a total of 12,500.
                                var fileCountTask = await _context.FileScanLogEntries.AsNoTracking().CountAsync();
                                var urlCountTask = await _context.UrlScanLogEntries.AsNoTracking().CountAsync();

                                var combinedTotalCount = fileCountTask + urlCountTask;
                                // As in the threat branch, both counts are set to the table totals
                                // because the list holds only the page returned by SQL.
                                var mappingResult = await DataTableQuery.ExecuteAsync(this, queryFile, x => x, combinedTotalCount, true);
                                mappingResult.TotalRowCount = combinedTotalCount;
                                mappingResult.FilteredRowCount = combinedTotalCount;

                                return Ok(mappingResult);
                            }
                            catch (Exception)
                            {
                                throw;
                            }
                        // File and URL alone go through the mapped projection with no group
                        // filter, since these users are not restricted.
                        case ThreatType.File:
                            query = _context.FileScanLogEntries.AsNoTracking()
                                .ProjectTo<ThreatLogTableDto>(_mapper.ConfigurationProvider);
                            break;
                        case ThreatType.Url:
                            query = _context.UrlScanLogEntries.AsNoTracking()
                                .ProjectTo<ThreatLogTableDto>(_mapper.ConfigurationProvider);
                            break;
                        // Reached only by numeric threatType values that match no case, such as
                        // "7".
                        default:
                            return BadRequest();
                    }
                }
            }
            else
            {
                // With partner groups both tables are narrowed to those groups, even for admin
                // users.
                var fileQuery = _context.FileScanLogEntries
                    .AsNoTracking().AsQueryable();

                var urlQuery = _context.UrlScanLogEntries
                    .AsNoTracking().AsQueryable();
                    
                if (partnerPermittedGroupIds != null && partnerPermittedGroupIds.Any())
                {
                    var expressionFileScanLogEntry =
                        ExpressionHelper.FileScanLogEntryCreateWhereExpressionForGroupId(_context,
                            partnerPermittedGroupIds,
                            user?.Culture);
                            
                    if (expressionFileScanLogEntry != null)
                    {
                        fileQuery = fileQuery.Where(expressionFileScanLogEntry);
                    }

                    var expressionUrlScanLogEntry =
                        ExpressionHelper.UrlScanLogEntryCreateWhereExpressionForGroupId(_context,
                            partnerPermittedGroupIds,
                            user?.Culture);
                            
                    if (expressionUrlScanLogEntry != null)
                    {
                        urlQuery = urlQuery.Where(expressionUrlScanLogEntry);
                    }
                }
                
                switch (threatType)
                    {
                        case ThreatType.All:
                            query = fileQuery
                                .ProjectTo<ThreatLogTableDto>(_mapper.ConfigurationProvider)
                                .Concat(urlQuery.ProjectTo<ThreatLogTableDto>(_mapper.ConfigurationProvider));
                            break;
                        case ThreatType.File:
                            query = fileQuery.ProjectTo<ThreatLogTableDto>(_mapper.ConfigurationProvider);
                            break;
                        case ThreatType.Url:
                            query = urlQuery.ProjectTo<ThreatLogTableDto>(_mapper.ConfigurationProvider);
                            break;
                        default:
                            return BadRequest();
                    }
            }
            
            // Runs whichever query the branches built, and leaves filtering, paging and counts to
            // DataTableQuery.
            var resultRead = await DataTableQuery.ExecuteAsync(this, query, x => x);
            return Ok(resultRead);
        }
        
        /// <summary>
        /// The comparison is strict. A count of 10,000 keeps the LINQ path, and 10,001 switches to
        /// raw SQL.
        /// </summary>
        private static bool IsOverTenThousand(int totalCount)
        {
            return totalCount > 10000;
        }

        /// <summary>
        /// Queues an Excel export of threat logs and returns 200 at once. The work is tracked
        /// through a ServerTask record instead of the HTTP response.
        /// </summary>
        [HttpGet("exportExcel")]
        public async Task<IActionResult> ExportExcel()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            // Here the page permission is checked before the admin lookup, the reverse of the
            // listing endpoint.
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Threats, null);

            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
                return BadRequest(checkUserAdminResponse.Message);
            
            string webRootPath = _hostingEnvironment.WebRootPath;
            var filter = (string) Request.Query["filter"];
            // The filter is lower-cased with invariant rules, and a missing filter becomes an
            // empty string so the exporter always receives a non-null value.
            filter = string.IsNullOrEmpty(filter) ? string.Empty : filter.ToLowerInvariant();
            // Only "en" selects English. Any other culture, including null, selects Turkish.
            var culture = user?.Culture == "en" ? Language.English : Language.Turkish;
            var fileName = ServerTaskHelper.GenerateFileName(culture, Models.DataContracts.ReportType.ThreatLogs, ReportExportType.Excel, false, GraphicalReportType.Undefined, "");
            // A missing file name marks the task as Failed from the start and stores a message in
            // the selected language.
            var status = string.IsNullOrEmpty(fileName) ? ServerTaskStatus.Failed : ServerTaskStatus.Started;
            var action = string.Empty;

            if (string.IsNullOrEmpty(fileName))
            {
                action = culture == Language.English ? "Task name not assigned" : "Görev adı atanmamış";
            }
           

            // The task is stored even when it has already failed, and the export below is
            // scheduled in both cases.
            var serverTask = ServerTaskHelper.CreateServerTask(fileName, status, ServerTaskType.Report,
                action);
            
            // The task is saved before scheduling, so the record exists by the time the background
            // job refers to it through serverTask.Id.
            await _context.ServerTasks.AddAsync(serverTask);
            await _context.SaveChangesAsync();

            var reportCreation = new ReportCreation();
            reportCreation.ReportType = Models.DataContracts.ReportType.ThreatLogs;
            reportCreation.Culture = culture;
            
            // Only restricted users get GroupIds. For admin or permitted users the field is left
            // unset and the report is not narrowed to groups here.
            if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
            {
                reportCreation.GroupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
            }
            
            // Runs the export five seconds later, outside the request. The closure captures the
            // task, the report settings and the filter, but not the request's DbContext.
            WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(5), async () =>
            {
                await Report.ExcelExporter.Export(serverTask.Id, reportCreation, serverTask.Name, filter);
            });

            return Ok();
        }
        
        /// <summary>
        /// Lists the file and URL entries recorded under one scan log id, optionally narrowed by
        /// deviceId and threatId. Restricted users see only devices in their groups.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<IActionResult> Get(Guid id)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ThreadLogs);
            
            // Shapes file entries into ThreatLog. This projection and the URL one must give the
            // same members so the two can be combined with Concat.
            var fileScanLogQuery = _context.FileScanLogEntries
                .Where(x => x.ScanLogId == id)
                .Select(x => new ThreatLog
                {
                    Id = x.Id,
                    ThreatType = ThreatType.File,
                    DeviceId = x.Agent.DeviceId,
                    ThreatId = x.ThreatId,
                    Location = x.Location,
                    Size = x.Size,
                    Fingerprint = x.Fingerprint,
                    AgentId = x.AgentId,
                    DetectedAt = x.DetectedAt,
                    AgentType = x.Agent.Type,
                    DeviceName = x.Agent.Device.Name,
                    ThreatName = x.Threat.Name,
                    Action = x.Action
                });

            var webLogQuery = _context.UrlScanLogEntries
                .Where(x => x.ScanLogId == id)
                .Select(x => new ThreatLog
                {
                    Id = x.Id,
                    ThreatType = ThreatType.Url,  // Explicitly set for web logs
                    DeviceId = x.Agent.DeviceId,
                    ThreatId = x.ThreatId,
                    Location = "",                 // Default value for web logs
                    Size = 0,                      // Default for web logs
                    Fingerprint = "",              // Default for web logs
                    AgentId = x.AgentId,
                    DetectedAt = x.DetectedAt,
                    AgentType = x.Agent.Type,
                    DeviceName = x.Agent.Device.Name,
                    ThreatName = x.Threat.Name,
                    Action = x.Action
                });

            // Concat keeps every row from both halves, and the filters added afterwards apply to
            // file and URL rows alike.
            var scanLogentriesQuery = fileScanLogQuery.Concat(webLogQuery);
            
            var deviceId = Request.Query["deviceId"].ToString().ParseGuid();
            if (deviceId.HasValue)
            {
                scanLogentriesQuery = scanLogentriesQuery.Where(x => x.DeviceId == deviceId.Value);
            }

            var threatId = Request.Query["threatId"].ToString().ParseGuid();
            if (threatId.HasValue)
            {
                scanLogentriesQuery = scanLogentriesQuery.Where(x => x.ThreatId == threatId.Value);
            }


            // The admin lookup runs after the query is composed. Nothing has been sent to the
            // database yet, so a failure here still costs no log reads.
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
                return BadRequest(checkUserAdminResponse.Message);

            // A row is visible to a restricted user if its device belongs directly to one of their
            // groups or is among the devices ExpressionHelper selects for those groups. The two
            // device sets are combined with OR.
            if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
            {
                var groupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
                var groupDevices = _context
                    .Devices
                    .AsNoTracking()
                    .Where(x => x.GroupId != null && groupIds.Contains(x.GroupId.Value))
                    .Select(x => x.Id);
                var devices = _context
                    .Devices
                    .AsNoTracking()
                    .Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, groupIds, user?.Culture))
                    .Select(x => x.Id);
                scanLogentriesQuery = scanLogentriesQuery.Where(x =>
                    groupDevices.Any(d => d == x.DeviceId) ||
                    devices.Any(d => d == x.DeviceId));
            }

            // The deferred query runs only here, where DataTableQuery applies paging and builds
            // the response.
            var result = await DataTableQuery.ExecuteAsync(this, scanLogentriesQuery, x => x);
            return Ok(result);
        }
    }
}
