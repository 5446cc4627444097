/*
 * Serves a versioned REST API over devices and device groups to callers that pass the "ApiAuth"
 * policy and the "api" rate limiter. Every action first checks whether the caller's address is
 * blocked. If it is, the action returns Forbid before any audit log exists, so blocked requests
 * leave no audit entry. Otherwise the action creates an audit log and reads the API key, then
 * records either an error or an information entry before it returns. Devices can be paged with an
 * IP filter, fetched, moved between groups or queued for removal. Groups can be read as a tree, a
 * flat search result, by kind or one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using static Valvarel.RemoteAdministrator.Models.DataContracts.ValvarelApiDto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Controllers
{
    [Route("api/lansara/v1")]
    [Authorize(Policy = "ApiAuth")]
    [ApiController]
    [EnableRateLimiting("api")]
    public partial class ValvarelApiController : Controller
    {
        /// <summary>
        /// Database context shared by every action. Only MoveDevice and DeleteDevice write through
        /// it, each with a single SaveChangesAsync call.
        /// </summary>
        private readonly ValvarelDbContext _context;
        private readonly IMapper _mapper;

        /// <summary>
        /// Both dependencies come from the container; the mapper supplies the projection
        /// configuration used by ProjectTo.
        /// </summary>
        public ValvarelApiController(ValvarelDbContext context, IMapper mapper)
        {
            _context = context;
            _mapper = mapper;
        }

        /// <summary>
        /// Pages devices with an optional single address or address range. The response carries a
        /// record count, the sum of skip and limit (the defaults 0 and 100 give 100) and the
        /// projected page.
        /// </summary>
        [HttpGet("devices")]
        public async Task<IActionResult> GetDevices([FromQuery]string ip, [FromQuery]string ipFrom, [FromQuery]string ipTo, [FromQuery]string filter, [FromQuery] int skip = 0, [FromQuery] int limit = 100)
        {
            if (await CheckIpIsBlockedAsync())
                return Forbid();
            var auditLog = CreateAuditLog();
            var apiKey = GetApiKey();
            // Null query values become empty strings after trimming, so CheckIpAddress always
            // receives a non-null string.
            ip = ip?.Trim() ?? string.Empty;
            ipTo = ipTo?.Trim() ?? string.Empty;
            ipFrom = ipFrom?.Trim() ?? string.Empty;
            string message;
            // A rejected skip/limit pair is audited as an error and returns BadRequest with the
            // message that CheckLimitAndSkip produced.
            if (!CheckLimitAndSkip(skip, limit, out message))
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(message);
            }
            // IPAddress.None is compared below as the marker for an address that was not supplied
            // or not parsed.
            var ipAsAddress = CheckIpAddress(ip);
            var ipFromAsAddress = CheckIpAddress(ipFrom);
            var ipToAsAddress = CheckIpAddress(ipTo);

            if (!Equals(ipAsAddress, IPAddress.None))
            {
                ipToAsAddress = ipFromAsAddress = ipAsAddress;
            }

            var queryable = _context.Devices.AsQueryable();

            // The range filter applies only when a start address exists. HostAddress is compared
            // inclusively against the integer forms of both bounds.
            if (!Equals(ipFromAsAddress, IPAddress.None))
            {
                queryable = queryable.Where(x => x.HostAddress >= IPHelper.GetIntFromIpAddress(ipFromAsAddress) && x.HostAddress <= IPHelper.GetIntFromIpAddress(ipToAsAddress));
            }

            // Paging of the filtered query is delegated to DataTableQuery with skip and limit; the
            // identity selector leaves the rows as device entities.
            var result = await DataTableQuery.ExecuteApiAsync(this, queryable, x => x, skip, limit, false);
            try
            {
                // Projects the already paged rows to ApiDeviceDto in memory rather than in the
                // database query.
                var devicesDto = _mapper.ProjectTo<ApiDeviceDto>(result.PagedRows.AsQueryable()).AsQueryable();
                long? recordCount = result.TotalRowCount;

                // The filter text is not applied to the query here. It only switches the reported
                // count from the total to the filtered count.
                if (!string.IsNullOrEmpty(filter))
                {
                    recordCount = result.FilteredRowCount;
                }

                await AuditLogInformation(auditLog, apiKey, "GET", "Devices");
                return Ok(new ApiGeneralReturn(recordCount, skip + limit, devicesDto));
            }
            catch (Exception ex)
            {
                await AuditLogError(auditLog, apiKey);
                // Only failures in projection, counting or auditing reach this handler. Exceptions
                // thrown earlier by ExecuteApiAsync propagate, and the message is produced in
                // Persian.
                return BadRequest(ExceptionHandler.GetExceptionMessage(ex, weltaRel.ExceptionHandler.Models.Language.Persian));
            }
        }

        /// <summary>
        /// Loads the agents and the group with the device so the mapper can fill ApiDevice. The
        /// result is wrapped in a "message" property.
        /// </summary>
        [HttpGet("devices/{id}")]
        public async Task<IActionResult> GetDevice(Guid id)
        {
            if (await CheckIpIsBlockedAsync()) 
                return Forbid();
            var auditLog = CreateAuditLog();
            var apiKey = GetApiKey();
            var device = await _context.Devices.Include(x => x.Agents).Include(x => x.Group)
                .FirstOrDefaultAsync(x => x.Id == id);
            if (device == null)
            {
                await AuditLogError(auditLog, apiKey);
                return NotFound(new { message = "Device not found" });
            }
            var deviceDto = _mapper.Map<ApiDevice>(device);
            // Mapping can still yield null, which is reported the same way as a missing device.
            if (deviceDto == null)
            {
                await AuditLogError(auditLog, apiKey);
                return NotFound(new { message = "Device not found" });
            }
            await AuditLogInformation(auditLog, apiKey, "GET", "Devices");
            return Ok(new { message = deviceDto });
        }

        /// <summary>
        /// Moves a device into a Normal group. Passing the Root identifier clears GroupId, which
        /// leaves the device ungrouped, and it skips the group lookup.
        /// </summary>
        [HttpPut("devices/{deviceId}/{groupId}/move")]
        public async Task<IActionResult> MoveDevice(Guid deviceId, Guid groupId)
        {
            if (await CheckIpIsBlockedAsync()) 
                return Forbid();
            var auditLog = CreateAuditLog();
            var apiKey = GetApiKey();
            var device = await _context.Devices.FirstOrDefaultAsync(x => x.Id == deviceId);
            if (device == null)
            {
                await AuditLogError(auditLog, apiKey);
                return NotFound(new { message = "Device not found." });
            }

            if (groupId != GroupIdentifiers.Root)
            {
                var group = await _context.Groups.FirstOrDefaultAsync(x => x.Id == groupId);
                if (group == null)
                {
                    await AuditLogError(auditLog, apiKey);
                    return NotFound(new { message = "Group not found." });
                }

                // Only Normal groups accept manual membership; every other type is rejected as
                // dynamic.
                if (group.Type != GroupType.Normal)
                {
                    await AuditLogError(auditLog, apiKey);
                    return BadRequest(new { message = "Can not move to a dynamic group." });
                }

                device.GroupId = groupId;
            }
            else
                device.GroupId = null;

            // A single save commits the new GroupId; no save happens on any error path.
            await _context.SaveChangesAsync();
            await AuditLogInformation(auditLog, apiKey, "PUT", "Devices");
            return Ok(new { message = "Device moved successfully." });
        }

        /// <summary>
        /// Removal is deferred. The device's agents are marked RemovePlanned and saved first, and
        /// then the device id goes to the RemoveDevicesHelper queue. The response only confirms the
        /// enqueue.
        /// </summary>
        [HttpDelete("devices/{deviceId}")]
        public async Task<IActionResult> DeleteDevice(Guid deviceId)
        {
            if (await CheckIpIsBlockedAsync()) 
                return Forbid();
            var auditLog = CreateAuditLog();
            var apiKey = GetApiKey();
            var device = await _context.Devices.Include(x => x.Agents).FirstOrDefaultAsync(x => x.Id == deviceId);
            if (device == null)
            {
                await AuditLogError(auditLog, apiKey);
                return NotFound(new { message = "Device not found." });
            }

            // With no agents there is nothing to mark, so the save is skipped and the device is
            // enqueued directly.
            if (device.Agents.Any())
            {
                foreach (var agent in device.Agents)
                {
                    agent.State = AgentState.RemovePlanned;
                }
                await _context.SaveChangesAsync();
            }

            RemoveDevicesHelper.Enqueue(deviceId);
            await AuditLogInformation(auditLog, apiKey, "DELETE", "Devices");
            return Ok(new { message = "Device added to queue to remove." });
        }

        /// <summary>
        /// A non-empty filter returns a flat list of groups whose Name contains the text. Without
        /// one, every group is assembled into a tree under a synthetic "All" root.
        /// </summary>
        [HttpGet("groups")]
        public async Task<IActionResult> GetGroups([FromQuery]string filter)
        {
            if (await CheckIpIsBlockedAsync()) 
                return Forbid();
            var auditLog = CreateAuditLog();
            var apiKey = GetApiKey();
            if (!string.IsNullOrEmpty(filter))
            {
                // Will return all results that match search
                var results = _mapper.ProjectTo<GroupNode>(_context.Groups.Where(x => x.Name.Contains(filter)));
                await AuditLogInformation(auditLog, apiKey, "GET", "Groups");
                return Ok(new { Result = results });
            }
            // Will return all groups in tree format
            var groupArray = await _context.Groups.OrderBy(x => x.Ordinal).Select(x => new GroupNode
            {
                Id = x.Id,
                ParentId = x.ParentId,
                Name = x.Name,
                IsDynamic = x.Type == GroupType.Normal ? GroupEnumeration.Static : GroupEnumeration.Dynamic
            }).ToArrayAsync();
            // convert to a tree structure
            var root = new GroupSummaryDto { Name = "All", Children = new List<GroupSummaryDto>() };
            // The root's first child is a fixed "Network" node that does not come from the
            // database. It is never pushed onto the stack below, so no database group is attached
            // beneath it.
            var rootStaticGroup = new GroupSummaryDto { Id = GroupIdentifiers.Network, Name = "Network" };
            root.Children.Add(rootStaticGroup);
            // The tree is built depth-first. Each popped node receives every group whose ParentId
            // matches it, and each of those groups is pushed in turn. For example, A with no
            // parent and B under A give "All", then A is added, then A is popped and B is added.
            // Groups that cannot be reached from a null parent never appear in the result.
            var stack = new Stack<GroupSummaryDto>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var parent = stack.Pop();
                // The root has Guid.Empty as its Id, and that is mapped to null so top-level
                // groups, which have no ParentId, match it.
                var parentId = parent.Id == Guid.Empty ? (Guid?)null : parent.Id;
                foreach (var f in groupArray.Where(x => x.ParentId == parentId))
                {
                    var child = new GroupSummaryDto { Id = f.Id, Name = f.Name, IsDynamic = f.IsDynamic };
                    // Children lists are created only when a child is found, so leaf nodes keep a
                    // null Children.
                    parent.Children = parent.Children ?? new List<GroupSummaryDto>();
                    parent.Children.Add(child);
                    stack.Push(child);
                }
            }
            await AuditLogInformation(auditLog, apiKey, "GET", "Groups");
            return Ok(new { Result = root });
        }

        /// <summary>
        /// Returns every group whose type is not Normal as a flat list ordered by Ordinal. Because
        /// of the Where clause, IsDynamic is always Dynamic here.
        /// </summary>
        [HttpGet("groups/dynamic")]
        public async Task<IActionResult> GetDynamicGroups()
        {
            if (await CheckIpIsBlockedAsync()) 
                return Forbid();
            var auditLog = CreateAuditLog();
            var apiKey = GetApiKey();
            var groupArray = await _context.Groups.Where(x => x.Type != GroupType.Normal).OrderBy(x => x.Ordinal).Select(x => new GroupNode
            {
                Id = x.Id,
                ParentId = x.ParentId,
                Name = x.Name,
                IsDynamic = x.Type == GroupType.Normal ? GroupEnumeration.Static : GroupEnumeration.Dynamic
            }).ToListAsync();
            await AuditLogInformation(auditLog, apiKey, "GET", "Groups");
            return Ok(new { message = groupArray });
        }

        /// <summary>
        /// Mirror of GetDynamicGroups restricted to Normal groups, so IsDynamic is always Static.
        /// </summary>
        [HttpGet("groups/static")]
        public async Task<IActionResult> GetStaticGroups()
        {
            if (await CheckIpIsBlockedAsync()) 
                return Forbid();
            var auditLog = CreateAuditLog();
            var apiKey = GetApiKey();
            var groupArray = await _context.Groups.Where(x => x.Type == GroupType.Normal).OrderBy(x => x.Ordinal).Select(x => new GroupNode
            {
                Id = x.Id,
                ParentId = x.ParentId,
                Name = x.Name,
                IsDynamic = x.Type == GroupType.Normal ? GroupEnumeration.Static : GroupEnumeration.Dynamic
            }).ToListAsync();
            await AuditLogInformation(auditLog, apiKey, "GET", "Groups");
            return Ok(new { message = groupArray });
        }

        /// <summary>
        /// Projects the group directly in the query and returns it unwrapped. IpFrom and IpTo are
        /// nulled for every type other than IPRange, so only range groups report addresses.
        /// </summary>
        [HttpGet("groups/{id}")]
        public async Task<IActionResult> GetGroup(Guid id)
        {
            if (await CheckIpIsBlockedAsync()) 
                return Forbid();
            var auditLog = CreateAuditLog();
            var apiKey = GetApiKey();
            var group = await _context.Groups.ProjectTo<GroupDto>(_mapper.ConfigurationProvider).FirstOrDefaultAsync(x => x.Id == id);
            if (group == null)
            {
                await AuditLogError(auditLog, apiKey);
                return NotFound(new { message = "Group not found!" });
            }
            if (group.Type != GroupType.IPRange)
            {
                group.IpTo = group.IpFrom = null;
            }
            await AuditLogInformation(auditLog, apiKey, "GET", "Groups");
            return Ok(group);
        }
    }
}
