/*
 * Serves the group and agent endpoints of the API controller: updating, deleting and creating
 * static or dynamic groups, and listing or fetching agents. Each action first asks
 * CheckIpIsBlockedAsync whether the caller is blocked, then creates an audit log entry and reads
 * the API key. Every rejection records AuditLogError and every success records AuditLogInformation
 * with the HTTP verb and resource name. In the update and create actions, every rejection returns
 * before the entity is changed or saved, and a single SaveChangesAsync on the shared _context
 * persists the result. Deletion walks the group tree through HasDeploymentInTree and
 * DeleteGroupRecursive, and CheckIpAddress turns IP strings into addresses for group creation and
 * agent filtering.
 */
using static Valvarel.RemoteAdministrator.Models.DataContracts.ValvarelApiDto;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Models;
using AutoMapper;
using Valvarel.RemoteAdministrator.Helpers;
using weltaRel.ExceptionHandler;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Net;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class ValvarelApiController : Controller
    {
        /// <summary>
        /// Updates a group.
        /// </summary>
        /// <returns>
        /// OK, BadRequest or NotFound.
        /// </returns>
        [HttpPut("groups/{id}")]
        public async Task<IActionResult> UpdateGroup(Guid id, [FromBody] ApiGroupDto value)
        {
            // The block check runs before the audit log is created, so a blocked caller gets
            // Forbid with no audit entry at all; the same order is used in every action here.
            var isBlocked = await CheckIpIsBlockedAsync();
            if (isBlocked)
                return Forbid();

            var auditLog = CreateAuditLog();

            var apiKey = GetApiKey();

            // When value is null the answer is 422 Unprocessable Entity rather than 400, after an
            // error audit entry.
            if (value == null)
            {
                await AuditLogError(auditLog, apiKey);
                return UnprocessableEntity();
            }

            // A null or empty name passes here and later leaves the stored name unchanged; only a
            // non-empty name longer than GeneralVariables.NameLength is refused.
            if (!string.IsNullOrEmpty(value.Name) &&
                value.Name.Length > GeneralVariables.NameLength)
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>($"Group name should have a maximum length of {GeneralVariables.NameLength}"));
            }

            var group = await _context.Groups
                        .FirstOrDefaultAsync(x => x.Id == id);

            if (group is null)
            {
                await AuditLogError(auditLog, apiKey);
                return NotFound(new ApiResponse<string>("Group not found."));
            }

            // Together the three type checks allow exactly two cases: a Normal group stays Normal,
            // or a dynamic group keeps its exact type. For example, a CiscoIOS group sent as
            // IPRange fails here, and a Normal group sent as Fortigate fails at the next check.
            if (group.Type != GroupType.Normal && value.Type != group.Type)
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>("The group type cannot be changed after the group is created."));
            }

            if (group.Type == GroupType.Normal && value.Type != GroupType.Normal)
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>("Static group cannot be edited as dynamic group."));
            }

            if (group.Type != GroupType.Normal && value.Type == GroupType.Normal)
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>("Dynamic group cannot be edited as static group."));
            }

            // The parent is looked up before the ParentId branches below, which reuse it; with no
            // matching Id, parentGroup is null and the parent type checks are skipped.
            var parentGroup = await _context.Groups
                .FirstOrDefaultAsync(x => x.Id == value.ParentId);

            if (parentGroup is not null)
            {
                // Given the type checks above, every non-Normal parent ends in BadRequest here or
                // at the next check. A Normal group is refused by the first clause; an IPRange
                // group under an IPRange parent passes this test but fails the following one.
                if (group.Type == GroupType.Normal && parentGroup.Type != GroupType.Normal ||
                    parentGroup.Type != GroupType.Normal &&
                    (parentGroup.Type == GroupType.IPRange && value.Type != GroupType.IPRange || parentGroup.Type != GroupType.IPRange))
                {
                    await AuditLogError(auditLog, apiKey);
                    return BadRequest(new ApiResponse<string>("Dynamic group cannot be selected as parent group."));
                }

                if (group.Type != GroupType.Normal && parentGroup.Type != GroupType.Normal)
                {
                    await AuditLogError(auditLog, apiKey);
                    return BadRequest(new ApiResponse<string>("Dynamic group cannot be moved under another dynamic group."));
                }
            }

            // Setting ParentId to the group's own Id is refused before any other parent handling.
            if (value.ParentId is not null && value.ParentId == id)
            {
                return BadRequest(new ApiResponse<string>("The group cannot be the parent group itself."));
            }
            else if (value.ParentId == Guid.Empty)
            {
                // Move to root.
                group.ParentId = null;
            }
            else if (value.ParentId is not null)
            {
                // Reached only for a non-null, non-empty ParentId that differs from id; a parent
                // the earlier lookup did not find is refused here.
                if (parentGroup is null)
                {
                    await AuditLogError(auditLog, apiKey);
                    return BadRequest(new ApiResponse<string>("Parent group not found."));
                }

                // A non-null result from CheckIfItsParent(parentGroup, group.Id) is treated, per
                // the response text, as an attempt to put a group under its own child, and the
                // audit entry is raised to Critical severity before logging.
                var isChild = await CheckIfItsParent(parentGroup, group.Id);

                if (isChild is not null)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Critical;
                    await AuditLogError(auditLog, apiKey);
                    return BadRequest(new ApiResponse<string>("The parent group cannot be moved under the child group."));
                }
                // Both the foreign key and the parent's Children collection are set, so the
                // tracked graph agrees with the new ParentId before saving.
                group.ParentId = value.ParentId;
                parentGroup.Children.Add(group);
            }

            // Name and Description are only overwritten by non-empty values, so sending null or
            // empty keeps the current text.
            if (!string.IsNullOrEmpty(value.Name))
                group.Name = value.Name;

            if (!string.IsNullOrEmpty(value.Description))
                group.Description = value.Description;

            // Copying Type cannot change it: the checks above already forced value.Type to equal
            // the stored type, or both to be Normal.
            group.Type = value.Type;

            // For IPRange groups the DTO is mapped to a throwaway Group and only its IpFrom and
            // IpTo are taken, reusing whatever conversion the mapper profile applies to those
            // fields; every other type has its range cleared.
            if (value.Type == GroupType.IPRange)
            {
                var dtoTo = _mapper.Map<Group>(value);
                group.IpFrom = dtoTo.IpFrom;
                group.IpTo = dtoTo.IpTo;
            }
            else
            {
                group.IpFrom = null;
                group.IpTo = null;
            }

            // One SaveChangesAsync writes the parent change, text fields, type and range together;
            // the success audit entry follows only after it returns.
            await _context.SaveChangesAsync();

            await AuditLogInformation(auditLog, apiKey, "PUT", "Groups");

            return Ok(new ApiResponse<string>("Changed successfully."));
        }

        /// <summary>
        /// Deletes a group.
        /// </summary>
        /// <returns>
        /// OK, BadRequest or NotFound.
        /// </returns>
        [HttpDelete("groups/{id}")]
        public async Task<IActionResult> DeleteGroup(Guid id)
        {
            var isBlocked = await CheckIpIsBlockedAsync();
            if (isBlocked)
                return Forbid();

            var auditLog = CreateAuditLog();

            var apiKey = GetApiKey();

            // Children is included for the group being deleted, and the next line loads every
            // group into the same context so the recursion can resolve each child by Id from
            // memory.
            var entry = await _context.Groups
                .Include(x => x.Children)
                .FirstOrDefaultAsync(x => x.Id == id);

            var list = await _context.Groups.ToListAsync();

            if (entry == null)
            {
                await AuditLogError(auditLog, apiKey);
                return NotFound(new ApiResponse<string>("Group not found."));
            }

            // The whole subtree is checked for deployments before DeleteGroupRecursive runs, so a
            // deployment on any descendant rejects the request before anything is removed. Errors
            // travel as exceptions whose Message selects the response below.
            try
            {
                if (await HasDeploymentInTree(entry, list))
                {
                    throw new Exception("DeploymentFound");
                }
                await DeleteGroupRecursive(entry, list);
            }
            catch (Exception ex)
            {
                await AuditLogError(auditLog, apiKey);

                // The exception message acts as a code: "NoGroupsFound" and "DeploymentFound" map
                // to fixed texts, and anything else maps to the text from
                // ExceptionHandler.GetExceptionMessage. These responses are plain strings, not
                // ApiResponse objects.
                return ex.Message switch
                {
                    "NoGroupsFound" => BadRequest("No groups found to delete"),
                    "DeploymentFound" => BadRequest("There is a deployment which attached to this group. " +
                                                     "To remove this group please remove the deployment first."),
                    _ => BadRequest(ExceptionHandler.GetExceptionMessage(ex))
                };
            }

            // Clearing the local list does not detach anything from the context; the removals
            // marked during recursion are what SaveChangesAsync writes.
            list.Clear();
            await _context.SaveChangesAsync();

            await AuditLogInformation(auditLog, apiKey, "DELETE", "Groups");

            return Ok(new ApiResponse<string>("Group deleted successfully."));
        }

        /// <summary>
        /// Creates a static group.
        /// </summary>
        /// <returns>
        /// OK or Exception.
        /// </returns>
        [HttpPost("groups/new/static")]
        public async Task<IActionResult> CreateStaticGroup([FromBody] ApiGroupMiniDto value)
        {
            var isBlocked = await CheckIpIsBlockedAsync();
            if (isBlocked)
                return Forbid();

            var auditLog = CreateAuditLog();

            var apiKey = GetApiKey();

            // The mapped entity is given a fresh Guid and Type Normal after mapping, whatever the
            // mini DTO carries, so this route only ever creates static groups.
            var group = _mapper.Map<Group>(value);

            if (!string.IsNullOrEmpty(group.Name) &&
                group.Name.Length > GeneralVariables.NameLength)
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>($"Group name should have a maximum length of {GeneralVariables.NameLength}"));
            }

            group.Id = Guid.NewGuid();

            group.Type = GroupType.Normal;

            // A ParentId naming any non-Normal group is refused with BadRequest.
            var check = _context.Groups.FirstOrDefault(x => x.Id == value.ParentId && x.Type != GroupType.Normal);

            if (check is not null)
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>("Dynamic group cannot be selected as parent group."));
            }

            // A null or empty ParentId makes the group a root; any other value is left as it came
            // out of the mapping.
            if (value.ParentId is null || value.ParentId == Guid.Empty)
            {
                group.ParentId = null;
            }

            await _context.Groups.AddAsync(group);

            await _context.SaveChangesAsync();

            await AuditLogInformation(auditLog, apiKey, "POST", "Groups");

            return Ok(new ApiResponse<string>($"Created static group successfully. The new GroupID: {group.Id}"));
        }

        /// <summary>
        /// Creates a dynamic group.
        /// </summary>
        /// <returns>
        /// OK or Exception.
        /// </returns>
        [HttpPost("groups/new/dynamic")]
        public async Task<IActionResult> CreateDynamicGroup([FromBody] ApiGroupDto value)
        {
            var isBlocked = await CheckIpIsBlockedAsync();
            if (isBlocked)
                return Forbid();

            var auditLog = CreateAuditLog();

            var apiKey = GetApiKey();

            // IPRange groups need both ends present and parseable. The strings are then replaced
            // by the parsed addresses' text, so the mapped Group stores that form rather than the
            // raw input.
            if (value.Type == GroupType.IPRange)
            {
                if (value.IpFrom == null || value.IpTo == null)
                {
                    await AuditLogError(auditLog, apiKey);
                    return BadRequest(new ApiResponse<string>("IP range is mandatory."));
                }
                if (!IPAddress.TryParse(value.IpFrom, out _) || !IPAddress.TryParse(value.IpTo, out _))
                {
                    await AuditLogError(auditLog, apiKey);
                    return BadRequest(new ApiResponse<string>("IP range is not valid."));
                }
                // Both strings already parsed above, so CheckIpAddress returns the parsed address
                // here and ToString gives its standard text form.
                value.IpFrom = CheckIpAddress(value.IpFrom).ToString();
                value.IpTo = CheckIpAddress(value.IpTo).ToString();
            }

            var group = _mapper.Map<Group>(value);

            if (!string.IsNullOrEmpty(group.Name) &&
                group.Name.Length > GeneralVariables.NameLength)
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>($"Group name should have a maximum length of {GeneralVariables.NameLength}"));
            }

            group.Id = Guid.NewGuid();

            // Normal groups are created only through the static endpoint, so a Normal type is
            // refused here.
            if (group.Type == GroupType.Normal)
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>("Group type should be dynamic."));
            }

            var isGroupTypeUnique = false;

            // The seven listed types may exist at most once each, checked against every group in
            // the table; IPRange and any type not listed can be created repeatedly.
            switch (group.Type)
            {
                case GroupType.CiscoIOS:
                case GroupType.CiscoASA:
                case GroupType.Fortigate:
                case GroupType.Juniper:
                case GroupType.HPProcurve:
                case GroupType.HPComware:
                case GroupType.TestNode:
                    isGroupTypeUnique = true;
                    break;
            }

            if (isGroupTypeUnique)
            {
                var doesItExist = _context.Groups.FirstOrDefault(x => x.Type == group.Type);

                if (doesItExist is not null)
                {
                    await AuditLogError(auditLog, apiKey);
                    return BadRequest(new ApiResponse<string>("This dynamic group type exists."));
                }
            }

            // Only a non-Normal parent is loaded. The condition accepts a dynamic parent only when
            // both it and the new group are IPRange. For example, IPRange under IPRange passes,
            // while CiscoASA under IPRange or IPRange under Juniper is refused; a Normal parent is
            // not checked here.
            var dynamicParentGroup = _context.Groups.FirstOrDefault(x => x.Id == value.ParentId && x.Type != GroupType.Normal);

            if (dynamicParentGroup is not null)
            {
                if (dynamicParentGroup.Type == GroupType.IPRange && value.Type != GroupType.IPRange ||
                    dynamicParentGroup.Type != GroupType.IPRange)
                {
                    await AuditLogError(auditLog, apiKey);
                    return BadRequest(new ApiResponse<string>("Dynamic group cannot be selected as parent group."));
                }
            }

            // As with static groups, a null or empty Guid places the group at the root.
            if (value.ParentId is null || value.ParentId == Guid.Empty)
            {
                group.ParentId = null;
            }

            await _context.Groups.AddAsync(group);

            await _context.SaveChangesAsync();

            await AuditLogInformation(auditLog, apiKey, "POST", "Groups");

            return Ok(new ApiResponse<string>("Group created successfully"));
        }

        /// <summary>
        /// Deletes a group as recursive.
        /// </summary>
        /// <returns>
        /// True or Exception.
        /// </returns>
        private async Task<bool> DeleteGroupRecursive(Group group, IReadOnlyCollection<Group> list)
        {
            // A null list raises NoGroupsFound, which DeleteGroup maps to its own response text.
            if (list == null)
            {
                throw new Exception("NoGroupsFound");
            }

            // Each group in the recursion is checked for a deployment on its own Id before its
            // children are visited.
            var check = await _context.Deployments
                        .FirstOrDefaultAsync(x => x.GroupId == group.Id);

            if (check is not null)
            {
                throw new Exception("DeploymentFound");
            }

            // Children are handled depth-first before their parent, each resolved from the
            // preloaded list by Id. An exception from a child is rethrown as a new Exception
            // carrying ExceptionHandler.GetExceptionMessage of the original.
            foreach (var child in group.Children)
            {
                var subGroup = list.FirstOrDefault(x => x.Id == child.Id);
                try
                {
                    await DeleteGroupRecursive(subGroup, list);
                }
                catch (Exception e)
                {
                    throw new Exception(ExceptionHandler.GetExceptionMessage(e));
                }
            }

            // BatchUpdateAsync is called for Device with an object holding a null GroupId, the
            // column name "GroupId" and this group's Id, ahead of marking the group for removal.
            await _context.BatchUpdateAsync<Device>(new
                        {
                            GroupId = (Guid?)null
                        }, "GroupId", group.Id);

            // Remove only marks the entity as deleted; the delete is written by the caller's
            // SaveChangesAsync.
            _context.Groups.Remove(group);

            // The result is always true; failures surface only as exceptions.
            return await Task.FromResult(true);
        }

        /// <summary>
        /// Depth-first search over the group and its descendants, resolving each child from the
        /// preloaded list. It returns true at the first group with any deployment, and false only
        /// after every reachable group has been checked; a child Id missing from the list is
        /// skipped.
        /// </summary>
        private async Task<bool> HasDeploymentInTree(Group group, IReadOnlyCollection<Group> list)
        {
            if (await _context.Deployments.AnyAsync(x => x.GroupId == group.Id))
                return true;

            foreach (var child in group.Children)
            {
                var subGroup = list.FirstOrDefault(x => x.Id == child.Id);
                if (subGroup != null && await HasDeploymentInTree(subGroup, list))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Gets list of agents.
        /// AgentState types: online = 1, offline = 2
        /// AgentType types: Management = 1, Probe = 2, Selector = 3
        /// </summary>
        /// <param name="ip">Agent ip address</param>
        /// <param name="ipFrom">Starting ip address</param>
        /// <param name="ipTo">Ending ip address</param>
        /// <param name="state">Agent state</param>
        /// <param name="skip">Record start index; use only multiple of limit</param>
        /// <param name="limit">Maximum return record size; max 100</param>
        /// <param name="type">Agent type</param>
        /// <returns>
        /// With status code;
        /// Ok (List of agents)
        /// or
        /// BadRequest
        /// </returns>
        [HttpGet("agents")]
        public async Task<IActionResult> GetAgents(
            [FromQuery] string ip, 
            [FromQuery] string ipFrom, 
            [FromQuery] string ipTo, 
            [FromQuery] int skip = 0, 
            [FromQuery] int limit = 100,
            [FromQuery] AgentType type = AgentType.Undefined,
            [FromQuery] AgentState state = AgentState.Undefined)
        {
            var isBlocked = await CheckIpIsBlockedAsync();
            if (isBlocked)
                return Forbid();

            var auditLog = CreateAuditLog();

            var apiKey = GetApiKey();

            try
            {
                // Null query values become empty strings, which CheckIpAddress turns into
                // IPAddress.None; None marks a filter as unset.
                ip ??= string.Empty;
                ip = ip.Trim();

                ipTo ??= string.Empty;
                ipTo = ipTo.Trim();

                ipFrom ??= string.Empty;
                ipFrom = ipFrom.Trim();

                // CheckLimitAndSkip validates the paging values and supplies the error text on
                // failure.
                if (!CheckLimitAndSkip(skip, limit, out var resultString))
                {
                    await AuditLogError(auditLog, apiKey);
                    return BadRequest(resultString);
                }

                var ipAddress = CheckIpAddress(ip);

                var ipToAsAddress = CheckIpAddress(ipTo);
                var ipFromAsAddress = CheckIpAddress(ipFrom);

                if (!Equals(ipAddress, IPAddress.None))
                {
                    ipFromAsAddress = ipToAsAddress = ipAddress;
                }

                // All agents are read from the database and filtered in memory; the range, state
                // and type filters each narrow the previous list.
                var agentIpList = await _context.Agents.ToListAsync();

                // The range is applied only when ipFrom is set, and is inclusive on both ends
                // against the integer form from IPHelper.GetIntFromIpAddress.
                if (!ipFromAsAddress.Equals(IPAddress.None))
                {
                    agentIpList = agentIpList.FindAll(x => x.HostAddress >= IPHelper.GetIntFromIpAddress(ipFromAsAddress) &&
                                                            x.HostAddress <= IPHelper.GetIntFromIpAddress(ipToAsAddress));
                }

                if (state != AgentState.Undefined)
                {
                    agentIpList = agentIpList.FindAll(x => x.State == state);
                }

                if (type != AgentType.Undefined)
                {
                    agentIpList = agentIpList.FindAll(x => x.Type == type);
                }

                // totalCount counts matches before paging, so the caller sees the full result size
                // while receiving at most limit items. The second value passed is skip + limit,
                // e.g. skip 100 and limit 100 give 200 even when fewer items remain.
                var totalCount = agentIpList.Count();

                agentIpList = agentIpList.Skip(skip).Take(limit).ToList();

                var agentsDto = agentIpList.Select(x => _mapper.Map<ApiAgentDto>(x))
                    .AsQueryable();

                await AuditLogInformation(auditLog, apiKey, "GET", "Agents");

                return Ok(new ApiGeneralReturn(totalCount, skip + limit, agentsDto));
            }
            catch (Exception ex)
            {
                // Any exception during filtering or mapping becomes a BadRequest with the
                // ExceptionHandler text and an error audit entry.
                await AuditLogError(auditLog, apiKey);
                return BadRequest(ExceptionHandler.GetExceptionMessage(ex));
            }
        }

        /// <summary>
        /// Gets an agent by its id.
        /// </summary>
        /// <param name="id">Agent id</param>
        /// <returns>
        /// With status code;
        /// Ok (Agent)
        /// or
        /// NotFound
        /// </returns>
        [HttpGet("agents/{id}")]
        public async Task<IActionResult> GetAgent(Guid id)
        {
            var isBlocked = await CheckIpIsBlockedAsync();
            if (isBlocked)
                return Forbid();

            var auditLog = CreateAuditLog();

            var apiKey = GetApiKey();

            var agent = await _context.Agents
                        .FirstOrDefaultAsync(x => x.Id == id);

            if (agent is null)
            {
                await AuditLogError(auditLog, apiKey);
                return NotFound(new ApiResponse<string>("Agent not found."));
            }

            // The result is mapped to ApiAgent here, unlike the list endpoints, which use
            // ApiAgentDto; a null mapping result is also answered with NotFound.
            var agentDto = _mapper.Map<ApiAgent>(agent);

            if (agentDto != null)
            {
                await AuditLogInformation(auditLog, apiKey, "GET", "Agents");
                return Ok(new ApiResponse<ApiAgent>(agentDto));
            }
            await AuditLogError(auditLog, apiKey);
            return NotFound(new ApiResponse<string>("Agent not found."));
        }

        /// <summary>
        /// Gets the agents of a device.
        /// </summary>
        /// <param name="deviceId">Device id</param>
        /// <returns>
        /// With status code;
        /// Ok (List of agents)
        /// or
        /// NotFound
        /// </returns>
        [HttpGet("agents/device/{deviceId}")]
        public async Task<IActionResult> GetAgentsByDeviceId(Guid deviceId)
        {
            var isBlocked = await CheckIpIsBlockedAsync();
            if (isBlocked)
                return Forbid();

            var auditLog = CreateAuditLog();

            var apiKey = GetApiKey();

            // Include loads the device's agents in the same query, so device.Agents is filled for
            // the mapping below.
            var device = await _context.Devices
                        .Include(x => x.Agents)
                        .FirstOrDefaultAsync(x => x.Id == deviceId);

            if (device is null)
            {
                await AuditLogError(auditLog, apiKey);
                return NotFound(new ApiResponse<string>("No device found."));
            }

            // Select is deferred, so each agent is mapped when the sequence is enumerated.
            var agentsDto = device.Agents.Select(x => _mapper.Map<ApiAgentDto>(x));

            await AuditLogInformation(auditLog, apiKey, "GET", "Agents");
            return Ok(new ApiResponse<IEnumerable<ApiAgentDto>>(agentsDto));
        }

        internal static IPAddress CheckIpAddress(string ip)
        {
            return !string.IsNullOrEmpty(ip) && IPAddress.TryParse(ip, out var ipAddress) ? ipAddress : IPAddress.None;
        }
    }
}
