/*
 * Exposes the agent REST endpoints: queuing agent tasks, reading agent details and device
 * inventory (white-list data, network adapters, disks, installed applications, Windows updates),
 * and removing white-list entries by queuing delete subtasks for the owning agents. Most actions
 * first resolve the authenticated user and check a page permission through UserHelper. They then
 * compose a deferred EF Core query, narrowed by an optional deviceId query parameter or the user's
 * permitted groups, and hand it to DataTableQuery.ExecuteAsync with a row projection. Write
 * actions fill in an AuditLog whose severity is set on each exit path before it is saved. Newly
 * queued subtasks are saved to the database first and then pushed to Redis when the host uses it.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Diagnostics;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

#pragma warning disable 1591

namespace Valvarel.RemoteAdministrator.Controllers
{
    /// <summary>
    /// Every action requires an authenticated user unless it carries AllowAnonymous. Routes resolve
    /// under api/agents, the controller is hidden from the API explorer, and the "default"
    /// rate-limiting policy applies.
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public class AgentsController : Controller
    {
        /// <summary>
        /// Used for every query and write, including audit logs written through
        /// CreateAuditLogAsync.
        /// </summary>
        private readonly ValvarelDbContext _context;
        private readonly IMapper _mapper;
        /// <summary>
        /// Produces the response for invalid model state and receives the pending audit log and
        /// user along with it.
        /// </summary>
        private readonly HandleExceededInputControlHelper _inputControlHelper;
        private SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

        #region Constructor

        /// <summary>
        /// All dependencies come from dependency injection.
        /// </summary>
        public AgentsController(ValvarelDbContext context, IMapper mapper, HandleExceededInputControlHelper inputControlHelper)
        {
            _context = context;
            _mapper = mapper;
            _inputControlHelper = inputControlHelper;
        }

        #endregion

        [HttpPost("{agentId}/tasks")]
        public async Task<IActionResult> PostTask(Guid agentId, [FromBody] AgentTaskSubmissionDto value)
        {
            // The audit log is created before validation so that each exit path (invalid input,
            // unknown agent, success) records the same action type, domain and caller address;
            // only the severity and details differ.
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Create,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Agent
            };

            // Authenticated user.
            var user = await this.FindAuthenticatedUserAsync(_context);

            // The helper's result is returned as is, so nothing is queued when the body fails
            // validation.
            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            }

            // Check user permissions.
            UserHelper.CheckUserPermission(_context, user, PageId.Tasks, PageId.Undefined, auditLog);

            // Agent could not be found.
            var agent = await _context.Agents
                .Include(x => x.Device).FirstOrDefaultAsync(x => x.Id == agentId);

            // An unknown agent is audited with Error severity and produces 404 before anything is
            // written.
            if (agent == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            // One timestamp is captured so CreationTime and QueuedTime are exactly equal for a
            // freshly posted subtask.
            var now = DateTime.UtcNow;

            // The subtask starts Pending and carries the submitted Parameters unchanged as
            // Arguments. Each submission gets its own new AgentTask with the same type and
            // arguments, and EF inserts it along with the subtask through the Task navigation.
            // DeviceName is copied from the agent's device when the subtask is created.
            var agentSubTask = new AgentSubtask
            {
                AgentId = agentId,
                UserId = user.Id,
                CreationTime = now,
                QueuedTime = now,
                State = AgentTaskState.Pending,
                Type = value.Type,
                Arguments = value.Parameters,
                DeviceName = agent.Device.Name,
                // Every subtask belongs to a task (AgentSubtasks.TaskId is required).
                Task = new AgentTask { Id = Guid.NewGuid(), Type = value.Type, Arguments = value.Parameters, CreatedByUserId = user.Id }
            };

            // Saving before the audit log and the Redis push ensures the subtask and its parent
            // task are persisted before anything else refers to them.
            await _context.AgentSubtasks.AddAsync(agentSubTask);
            await _context.SaveChangesAsync();

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            // Details joins the device name and the agent type name with a pipe, for example a
            // device named PC1 gives "PC1|" followed by the type name.
            auditLog.Details = agent.Device.Name + "|" + agent.Type.GetNameString();
            await _context.CreateAuditLogAsync(auditLog, user);

            // Redis is updated only when the host reports it in use; otherwise the database row is
            // the only record of the queued subtask.
            if (ValvarelWebHost.IsRedisInUse())
            {
                RedisHelper.SetAgentSubTaskWithAgentId(agentId, agentSubTask, false);
            }

            return Ok();
        }

        [HttpDelete("{agentId}/tasks/{taskId}")]
        public async Task<IActionResult> DeleteTask(Guid agentId, Guid taskId)
        {
            return Ok();
        }

        /// <summary>
        /// Only read permission on the Devices page is checked. The device is included so the
        /// mapper can read its fields into AgentDto, and an unknown id produces 404.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<IActionResult> GetById(Guid id)
        {
            // Check user permissions.
            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Devices);

            // Get agent.
            var agent = await _context.Agents
                .Include(x=>x.Device)
                .FirstOrDefaultAsync(x => x.Id == id);

            if (agent == null)
            {
                return NotFound();
            }

            // Request approved!
            var dto = _mapper.Map<AgentDto>(agent);

            return Ok(dto);
        }

        [HttpGet]
        public async Task<IActionResult> GetAll()
        {
            // Authenticated User.
            var user = await this.FindAuthenticatedUserAsync(_context);

            // Check user permissions.
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Devices);

            // Helpers
            var result = await UserHelper.CheckUserAdmin(_context, user.Id);

            // A non-empty Message from the admin lookup is treated as a failure and is returned as
            // the 400 body.
            if (!string.IsNullOrEmpty(result.Message))
            {
                return BadRequest(result.Message);
            }

            // The query stays deferred, so the group and device filters below compose into a
            // single SQL statement that runs inside DataTableQuery.
            IQueryable<Agent> agents = _context.Agents.Include(x => x.Device);

            /* If user is not admin, then take agents that responsible for packages of user. */

            if (!result.IsAdmin && !result.IsPermitted)
            {
                // Users who are neither admin nor permitted only see agents matched by the
                // expression built from their permitted group ids. When the helper returns null,
                // no group filter is added and all agents remain.
                var permittedGroups = user.PermittedGroups.Select(x => x.GroupId).ToList();

                var where = ExpressionHelper.AgentsCreateWhereExpressionForGroupId(_context, permittedGroups, user?.Culture);

                if (where != null)
                {
                    agents = agents.Where(where);
                }
            }

            /* deviceId filter */
            var deviceId = ObjectParser.ParseGuid(Request.Query["deviceId"].ToString());

            // The device filter is added only when the query-string value parsed into a GUID.
            if (deviceId.HasValue)
            {
                agents = agents.Where(x => x.DeviceId == deviceId.Value);
            }

            // result
            return Ok(await DataTableQuery.ExecuteAsync(this, agents.AsNoTracking().ProjectTo<AgentMiniDto>(_mapper.ConfigurationProvider), x => x, false));
        }

        /// <summary>
        /// The route segment here is a device id, not an agent id. The device, all of its agents
        /// and their white-list data are loaded in one untracked query.
        /// </summary>
        [HttpGet("{deviceId}/whiteListData")]
        public async Task<IActionResult> WhiteListData(Guid deviceId)
        {
            // Authenticated User.
            var user = await this.FindAuthenticatedUserAsync(_context);

            // Check user permissions.
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Devices);

            // Helpers
            var device = await _context.Devices.AsNoTracking().Include(x => x.Agents).ThenInclude(x => x.WhiteListData).FirstOrDefaultAsync(x => x.Id == deviceId);

            if (device == null)
            {
                return NotFound();
            }

            // Entries are flattened in memory across every agent of the device, so DataTableQuery
            // works on a loaded sequence and maps each row to WhiteListDatumResponseDto.
            var whiteListData = device.Agents.SelectMany(x => x.WhiteListData);

            // result
            return Ok(await DataTableQuery.ExecuteAsync(this, whiteListData, x => _mapper.Map<WhiteListDatumResponseDto>(x)));
        }

        [HttpGet("networkAdapters")]
        public async Task<IActionResult> GetNetworkAdapters()
        {
            // Authenticated User.
            var user = await this.FindAuthenticatedUserAsync(_context);

            // Check user permissions.
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Devices);

            // Without a deviceId parameter, adapters of every device are returned. The anonymous
            // projection below limits which columns reach the client.
            var list = _context.NetworkAdapters.AsQueryable();
            // deviceId
            var deviceId = ObjectParser.ParseGuid(Request.Query["deviceId"].ToString());

            if (deviceId.HasValue)
            {
                list = list.Where(x => x.DeviceId == deviceId.Value);
            }

            // result
            return Ok(await DataTableQuery.ExecuteAsync(this, list,
                x => new
                { 
                   x.Id,
                   x.Name,
                   x.Mac,
                   x.IPv4Address,
                   x.IPv4SubnetMask,
                   x.IPv4Subnet,
                   x.IPv6Address,
                   x.IPv6SubnetMask,
                   x.IPv6Subnet,
                }));
        }

        [HttpGet("storagedisks")]
        public async Task<IActionResult> GetStorageDisks()
        {
            // Authenticated User.
            var user = await this.FindAuthenticatedUserAsync(_context);

            // Check user permissions.
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Devices);

            // Follows the same pattern as network adapters: optional device filter, then a
            // projection to id, name and the two sizes.
            var list = _context.StorageDisks.AsQueryable();
            // deviceId
            var deviceId = ObjectParser.ParseGuid(Request.Query["deviceId"].ToString());

            if (deviceId.HasValue)
            {
                list = list.Where(x => x.DeviceId == deviceId.Value);
            }

            // result
            return Ok(await DataTableQuery.ExecuteAsync(this, list,
                x => new
                {
                    x.Id,
                    x.Name,
                    x.TotalSize,
                    x.FreeSize
                }));
        }

        [HttpGet("installedApplications")]
        public async Task<IActionResult> GetInstalledApplications()
        {
            // Authenticated User.
            var user = await this.FindAuthenticatedUserAsync(_context);

            // Check user permissions.
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.InstalledApplications);

            // This endpoint checks the InstalledApplications page rather than Devices.
            var list = _context.InstalledApplications.AsQueryable();
            // deviceId
            var deviceId = ObjectParser.ParseGuid(Request.Query["deviceId"].ToString());

            if (deviceId.HasValue)
            {
                // Entries with an empty name are excluded only when a deviceId is given; the
                // unfiltered list keeps them.
                list = list.Where(x => x.DeviceId == deviceId.Value && x.Name.Length > 0);
            }

            // result
            return Ok(await DataTableQuery.ExecuteAsync(this, list,
                x => new
                {
                    x.Id,
                    x.ProductId,
                    x.Name,
                    x.Publisher,
                    x.Version,
                    x.IsPatchNeeded
                }));
        }

        [HttpGet("AllInstalledMobileApplications")]
        public async Task<IActionResult> GetAllInstalledMobileApplications()
        {
            // Authenticated User.
            var user = await this.FindAuthenticatedUserAsync(_context);

            // Permission control
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Devices);

            // Mobile devices are those with an Android or iOS platform type. Nothing executes yet;
            // the query is used as a subquery below.
            var devices = _context.Devices.Where(x => (x.PlatformType == DevicePlatform.Android || x.PlatformType == DevicePlatform.Ios));

            var app = _context.InstalledApplications;

            // The Any over the device query is translated into a correlated subquery, so
            // application rows are filtered on the database side.
            var mobileApplications = app.Where(x => devices.Any(d => d.Id == x.DeviceId));

            // Grouping by ProductId and Name gives one row per distinct pair, so the same app
            // installed on three phones appears once.
            var list = mobileApplications
                .GroupBy(x => new { x.ProductId, x.Name }).Select(x => new
                {
                    name = x.Key.Name,
                    productId = x.Key.ProductId,
                });

            return Ok(await DataTableQuery.ExecuteAsync(this, list, x => x));
        }

        [HttpGet("allInstalledApplications")]
        public async Task<IActionResult> GetAllInstalledApplications()
        {
            // Authenticated User.
            var user = await this.FindAuthenticatedUserAsync(_context);

            // Check user permissions.
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Devices);

            // Helpers
            var result = await UserHelper.CheckUserAdmin(_context, user.Id);

            if (!string.IsNullOrEmpty(result.Message))
            {
                return BadRequest(result.Message);
            }

            var installedApplicationsList = _context.InstalledApplications.AsNoTracking();

            ICollection<Guid> deviceIds = new List<Guid>();

            // Any exception from reading the partner group ids is turned into a 400 carrying its
            // message.
            try
            {
                deviceIds = await UserHelper.GetPartnerPermittedGroupsIds(_context, Request);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }

            /* If user is not admin, then take groups of user. */
            if (deviceIds != null && deviceIds.Any())
            {
                var devices = _context.Devices.AsQueryable();
                var where = ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, deviceIds, user?.Culture);
                if (where != null)
                {
                    devices = devices.Where(where);
                }

                // The application query is narrowed by a subquery on the filtered devices, so it
                // stays a single deferred statement.
                installedApplicationsList = installedApplicationsList.Where(x => devices.Any(a => a.Id == x.DeviceId));
            }
            else if (!result.IsAdmin && !result.IsPermitted)
            {
                var devices = _context.Devices.AsQueryable();

                var permittedGroups = user.PermittedGroups.Select(x => x.GroupId);

                var where = ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, permittedGroups, user?.Culture);
                if (where != null)
                {
                    devices = devices.Where(where);
                }

                installedApplicationsList = installedApplicationsList.Where(x => devices.Any(a => a.Id == x.DeviceId));
            }


            // Grouping by name, publisher, version and patch flag collapses identical
            // installations: the same version on five devices gives one row, while a differing
            // IsPatchNeeded value gives a second row.
            var list = installedApplicationsList.GroupBy(x => new { x.Name, x.Publisher, x.Version, x.IsPatchNeeded })
                .Select(x=>new 
                {
                    name = x.Key.Name, 
                    publisher = x.Key.Publisher, 
                    version = x.Key.Version, 
                    isPatchNeeded = x.Key.IsPatchNeeded
                }).Distinct();
            

            return Ok(await DataTableQuery.ExecuteAsync(this, list, x => x)); 
        }

        [HttpGet("windowsUpdates")]
        public async Task<IActionResult> GetWindowsUpdates()
        {
            // Authenticated User.
            var user = await this.FindAuthenticatedUserAsync(_context);

            // Check user permissions.
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Devices);

            var list = _context.WindowsUpdates.AsQueryable();
            // deviceId
            var deviceId = ObjectParser.ParseGuid(Request.Query["deviceId"].ToString());

            if (deviceId.HasValue)
            {
                list = list.Where(x => x.DeviceId == deviceId.Value);
            }
            

            // The flag is on only when the parameter parses to true; a missing or unparsable value
            // gives the full tabular response.
            var isJustBringName = ObjectParser.ParseBoolean(Request.Query["isJustBringName"].ToString()) == true;
            // In this branch the name query bypasses DataTableQuery and is passed unexecuted to
            // Ok, so it runs when the response is serialized.
            if (isJustBringName)
            {
                // result
                return Ok(list.Select(x => x.Name));
            }

            // result
            return Ok(await DataTableQuery.ExecuteAsync(this, list,
                x => new
                {
                    x.Id,
                    x.Time,
                    x.Name,
                    x.Description
                }));
        }

        /// <summary>
        /// AllowAnonymous overrides the class-level Authorize, so this lookup runs without
        /// resolving a user or checking permissions.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("{agentId}/agentForUpdateServer")]
        public async Task<IActionResult> AgentForUpdateServer(Guid agentId)
        {
            var agent = await _context.Agents
                .Include(x => x.Device).FirstOrDefaultAsync(x => x.Id == agentId);

            if (agent == null)
            {
                return NotFound();
            }

            // The operating system is derived from the device's platform type and version; an
            // agent without a device gets Undefined.
            var operatingSystem = agent.Device != null ? PlatformInfo.GetOperatingSystem(agent.Device.PlatformType, agent.Device.PlatformVersion) : ValvarelOperatingSystem.Undefined;


            // When the device is missing, Architecture falls back to X86 and Language to English.
            // GmsDatabaseVersion is filled from the agent's AntivirusDatabaseVersion.
            var dto = new UpdateServerAgentDto
            {
                Id = agent.Id,
                Architecture = agent.Device?.Architecture ?? DeviceArchitecture.X86,
                Language = agent.Device?.Language ?? Language.English,
                OperatingSystem = operatingSystem,
                AntivirusEngineVersion = agent.AntivirusEngineVersion,
                DeviceUniqueId = DeviceInfo.GetDeviceUniqueId(agent.Device),
                GmsDatabaseVersion = agent.AntivirusDatabaseVersion,
                GbsDatabaseVersion = agent.GbsDatabaseVersion,
                HostAddress = agent.HostAddressIpAddress,
                PesDatabaseVersion = agent.PesDatabaseVersion,
                Type = agent.Type,
                UasDatabaseVersion = agent.UasDatabaseVersion,
            };

            return Ok(dto);
        }

        [HttpPost("removeWhiteListData")]
        public async Task<IActionResult> RemoveWhiteListData([FromBody] IdGuidListDto idGuidListDto)
        {
            // Authenticated User
            var user = await this.FindAuthenticatedUserAsync(_context);

            // The audit log is prepared first so the empty-input, unknown-id and success paths all
            // record a WhiteList delete.
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Delete,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.WhiteList
            };

            UserHelper.CheckUserPermission(_context, user, PageId.Devices, PageId.Undefined, auditLog);

            // A missing body, a null id list or an empty one is audited as Error and rejected with
            // 400.
            if (idGuidListDto == null || idGuidListDto.Ids == null || !idGuidListDto.Ids.Any())
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest();
            }

            var whiteListData = new List<WhiteListDatum>();

            // Every id must resolve before any subtask is created: the first unknown id aborts the
            // whole request with 404 and nothing is queued. A repeated id returns the same entity
            // twice, so its ClientId is sent twice.
            foreach (var id in idGuidListDto.Ids)
            {
                var whiteListDatum = await _context.WhiteListData.FindAsync(id);

                if (whiteListDatum == null)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    return NotFound();
                }

                whiteListData.Add(whiteListDatum);
            }

            // One subtask is queued per distinct agent, carrying that agent's client ids. For
            // example, entries A and B on agent 1 and C on agent 2 produce two subtasks, the first
            // with the ClientIds of A and B.
            var agentIds = whiteListData.Select(x => x.AgentId).Distinct();

            foreach (var agentId in agentIds)
            {
                var clientIdList = whiteListData.Where(x => x.AgentId == agentId).Select(x => x.ClientId).ToList();
                await AgentSubTaskCreateForWhiteList(user.Id, agentId, clientIdList);
            }
            // This save persists the changes the helper makes after its own saves, namely the
            // Subtasks addition and CreatedByUserId on the task.
            await _context.SaveChangesAsync();

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            // Details lists the removed file names separated by commas, such as "a.exe,b.dll".
            auditLog.Details = whiteListData.Select(x => x.FileName).Any() ? string.Join(",", whiteListData.Select(x => x.FileName)) : string.Empty;
            await _context.CreateAuditLogAsync(auditLog, user);
            return Ok();
        }

        /// <summary>
        /// Adds one pending DeleteFromWhiteList subtask for an agent, with the given client ids
        /// serialized as its arguments, and attaches it to a task owned by the user.
        /// </summary>
        private async Task AgentSubTaskCreateForWhiteList(Guid userId, Guid agentId, List<int> ids)
        {
            // The first existing DeleteFromWhiteList task created by this user is reused, so all
            // of a user's white-list removals accumulate under one task. A new task is created and
            // saved only when none exists, which lets TaskId below refer to a stored row.
            var task = await _context.AgentTasks.FirstOrDefaultAsync(x => x.Type == AgentTaskType.DeleteFromWhiteList && x.CreatedByUserId == userId);

            if (task == null)
            {
                task = new AgentTask
                {
                    Id = Guid.NewGuid(),
                    Type = AgentTaskType.DeleteFromWhiteList,
                    CreatedByUserId = userId
                };

                await _context.AgentTasks.AddAsync(task);
                await _context.SaveChangesAsync();
            }

            // Create and define json for subtask parameters.
            var whiteListTaskArgumentDto = new WhiteListTaskArgumentDto();
            // The client ids go into the argument DTO, which is serialized to JSON as the
            // subtask's Arguments string.
            whiteListTaskArgumentDto.Ids = ids;
            var argument = JsonConvert.SerializeObject(whiteListTaskArgumentDto);

             // The subtask links to the task through TaskId and records the requester through
             // CreatedByUserId while leaving the User navigation null.
             var subTask = new AgentSubtask()
                {
                    Id = Guid.NewGuid(),
                    User = null,
                    TaskId = task.Id,
                    AgentId = agentId,
                    Type = AgentTaskType.DeleteFromWhiteList,
                    State = AgentTaskState.Pending,
                    Arguments = argument,
                    QueuedTime = DateTime.UtcNow,
                    CreatedByUserId = userId
                };

            // Each agent's subtask is saved as soon as it is built, so subtasks for earlier agents
            // are already stored when later ones are added.
            await _context.AgentSubtasks.AddAsync(subTask);
            await _context.SaveChangesAsync();

            
            // This change to the task is only tracked here; it is written by the caller's
            // SaveChangesAsync.
            task.Subtasks.Add(subTask);
            task.CreatedByUserId = userId;

            // The saved subtask is published under its agent id when Redis is in use, following
            // the same rule as in PostTask.
            if (ValvarelWebHost.IsRedisInUse())
            {
                RedisHelper.SetAgentSubTaskWithAgentId(agentId, subTask, false);
            }
        }

        /// <summary>
        /// The product id is converted to an agent type through ProductInfo, and the distinct
        /// engine versions of agents of that type are returned. The untracked query runs when Ok's
        /// result is serialized.
        /// </summary>
        [HttpGet("getProductVersion/{productId}")]
        public async Task<IActionResult> GetProductVersion(Guid productId)
        {
            var productType = ProductInfo.GetAgentType(productId.ToString());
            var result = _context.Agents.Where(x => x.Type == productType).Select(x => x.AntivirusEngineVersion).Distinct().AsNoTracking();

            return Ok(result);
        }

        [HttpGet("getVersion")]
        public async Task<IActionResult> GetVersion()
        {
            // This returns the distinct engine versions of all agents except those of type
            // WindowsTde, again as a deferred, untracked query.
            var result =  _context.Agents.Where(x => x.Type != AgentType.WindowsTde).Select(x => x.AntivirusEngineVersion).Distinct().AsNoTracking();

            return Ok(result);
        }
    }
}
#pragma warning restore 1591
