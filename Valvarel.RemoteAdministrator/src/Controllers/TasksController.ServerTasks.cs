/*
 * Implements the task, report and server-task endpoints of the tasks controller over the shared
 * _context database context. Agent lookup narrows agents by group tree, by the caller's group
 * access, and optionally by recent activity and by an installed application. Cancel endpoints mark
 * subtasks Cancelled in the database and, when Redis is in use, push the changed subtask to Redis.
 * Listing endpoints build one query, narrow it by the caller's admin status, and pass a projection
 * to DataTableQuery. Report endpoints validate the input, check permissions, resolve a ServerTask
 * through TaskHelper and start one ReportCreation per requested report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using System.Data;
using AutoMapper;
using AutoMapper.QueryableExtensions;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class TasksController : Controller
    {
        /// <summary>
        /// Returns the ids of agents under groupId and its subgroups; with isOptionChecked set it
        /// keeps only recently seen agents, and, if installedApplicationInfo is also given, only
        /// those with a matching installed application.
        /// </summary>
        private async Task<Guid[]> GetAgentIdFromGroups(User user, Guid? groupId, InstalledApplicationInfo installedApplicationInfo = null, bool isOptionChecked = false)
        {
            // For a network manager the subgroup list is cut to the groups that user may access,
            // so the agent filter below never reaches outside them.
            IQueryable<Group> groups = _context.GetSubGroupsList(groupId);

            if (UserHelper.IsNetworkManager(user))
                groups = groups.GetGroupsUserCanAccess(_context, user);

            // The ids are cast to Guid? so that Contains can be compared against the nullable
            // Device.GroupId of the agent inside the translated query.
            Guid?[] subGroupIds = await groups.Select(x => (Guid?)x.Id).ToArrayAsync();

            IQueryable<Agent> agentsQuery = _context.Agents
                .AsNoTracking();

            // With no groupId the group filter is skipped, so agents in every group are returned
            // and the subgroup ids go unused.
            if (groupId.HasValue)
                agentsQuery = agentsQuery.Where(x => subGroupIds.Contains(x.Device.GroupId));

            if (isOptionChecked)
            {
                // Online means seen at or after the time GeneralVariables.GetTenMinutesAgo
                // returns; the application filter applies only inside this branch and is ignored
                // when isOptionChecked is false.
                agentsQuery = agentsQuery.Where(x => x.LastSeenTime >= GeneralVariables.GetTenMinutesAgo());

                if (installedApplicationInfo != null)
                {
                    // Each field is a substring match, and all three must hold for one and the
                    // same installed application: Name "Chrome" matches an entry named "Google
                    // Chrome", but only if that entry's Publisher and Version also contain the
                    // given values.
                    agentsQuery = agentsQuery.Where(x =>
                        x.Device.InstalledApplications.Any(y =>
                            y.Name.Contains(installedApplicationInfo.Name) &&
                            y.Publisher.Contains(installedApplicationInfo.Publisher) &&
                            y.Version.Contains(installedApplicationInfo.Version)));
                }
            }

            Guid[] agentIds = await agentsQuery.Select(x => x.Id)
                .ToArrayAsync();

            return agentIds;
        }

        [HttpGet("{groupId}/checkGroupHasAgent")]
        public async Task<IActionResult> checkGroupHasAgent(Guid groupId)
        {
            // An unauthenticated caller gets 404 rather than a false result.
            var user = await this.FindAuthenticatedUserAsync(_context);
            if (user == null) return NotFound();

            // Called with the defaults, so neither the online filter nor the application filter
            // applies; any agent in the group tree makes the answer true.
            var agentIds = await GetAgentIdFromGroups(user, groupId);

            if (agentIds == null)
                return Ok(false);

            var hasAgent = agentIds.Count() > 0;
            return Ok(hasAgent);
        }

        [HttpPost("cancel")]
        public async Task<IActionResult> CancelTask([FromBody] TaskIdentifierDto taskDto)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);

            // The user is checked against the Tasks page before any task is loaded.
            UserHelper.CheckUserPermission(_context, user, PageId.Tasks, PageId.Undefined, null);

            // Subtasks are loaded eagerly because each one is cancelled individually below.
            var task = await _context.AgentTasks.Include(x => x.Subtasks).FirstOrDefaultAsync(x => x.Id == taskDto.TaskId);

            if (task == null) return NotFound();

            // Only subtasks whose FinishTime is still at DateTime.MinValue, the unset DateTime
            // value, are cancelled; subtasks that have finished keep their state.
            foreach (AgentSubtask subtask in task.Subtasks.Where(x => x.FinishTime <= DateTime.MinValue))
            {
                subtask.State = AgentTaskState.Cancelled;
                // The request and cancellation times are both set to now, so cancellation counts
                // as done at the moment it is requested.
                subtask.CancellationRequestedTime = DateTime.UtcNow;
                subtask.CancelledTime = DateTime.UtcNow;
                // Redis is updated per subtask before the single SaveChangesAsync below;
                // AgentId.Value throws if a subtask has no agent.
                if (ValvarelWebHost.IsRedisInUse())
                    RedisHelper.ChangeAgentSubTaskWithAgentId(subtask.AgentId.Value, subtask);
            }
            await _context.SaveChangesAsync();
            return Ok(true);
        }

        [HttpPost("cancelSubTask")]
        public async Task<IActionResult> CancelSubTask([FromBody] TaskIdentifierDto taskDto)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Tasks, PageId.Undefined, null);

            // Looks up a single subtask by the id in the DTO; unlike CancelTask, it does not check
            // FinishTime, so a finished subtask is also set to Cancelled.
            var task = await _context.AgentSubtasks.FirstOrDefaultAsync(x => x.Id == taskDto.TaskId);

            if (task == null) return NotFound();

            task.State = AgentTaskState.Cancelled;
            task.CancellationRequestedTime = DateTime.UtcNow;
            task.CancelledTime = DateTime.UtcNow;
            await _context.SaveChangesAsync();
            // Here Redis is updated only after the database save has completed.
            if (ValvarelWebHost.IsRedisInUse()) RedisHelper.ChangeAgentSubTaskWithAgentId(task.AgentId.Value, task);
            return Ok(true);
        }

        [HttpGet]
        [Route("{serverTaskType}/servertasks")]
        public async Task<IActionResult> GetServerTasks(ServerTaskType serverTaskType)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUser(_context, user);

            IQueryable<ServerTask> query = _context.ServerTasks.Include(x => x.ServerTaskEntries)
                .Include(x => x.CreatedByUser);

            // CheckUserAdmin returns a Message when the lookup fails, which the caller receives as
            // 400.
            var userHelperObject = await UserHelper.CheckUserAdmin(_context, user.Id);

            if (!string.IsNullOrEmpty(userHelperObject.Message))
                return BadRequest(userHelperObject.Message);

            // Both halves require !IsAdmin, so any non-admin, permitted or not, sees only the
            // tasks they created.
            if ((!userHelperObject.IsAdmin && !userHelperObject.IsPermitted) || (!userHelperObject.IsAdmin && userHelperObject.IsPermitted))
            {
                query = query.Where(x => x.CreatedByUserId == user.Id);
            }

            // Besides the AllReports type itself, this includes both inventory report types; the
            // extra owner filter applies to admins as well.
            if (serverTaskType == ServerTaskType.AllReports)
            {
                query = query.Where(x => x.Type == serverTaskType || x.Type == ServerTaskType.InventoryReport || x.Type == ServerTaskType.ScanInventoryReport);
                query = query.Where(x => x.CreatedByUserId == user.Id);
            }
            else if (serverTaskType == ServerTaskType.SnipeitReport || serverTaskType == ServerTaskType.SnipeitScanReport)
            {
                // Asking for either Snipe-IT type lists both Snipe-IT report types; the ServiceNow
                // and Qualys branches below pair types in the same way, and the Qualys branch also
                // includes CrowdStrike reports.
                query = query.Where(x => (x.Type == ServerTaskType.SnipeitScanReport || x.Type == ServerTaskType.SnipeitReport));
            }
            else if (serverTaskType == ServerTaskType.ServiceNowLaptopReport || serverTaskType == ServerTaskType.ServiceNowComputerReport)
            {
                query = query.Where(x => (x.Type == ServerTaskType.ServiceNowLaptopReport || x.Type == ServerTaskType.ServiceNowComputerReport));
            }
            else if (serverTaskType == ServerTaskType.QualysReport)
            {
                query = query.Where(x => (x.Type == ServerTaskType.QualysReport || x.Type == ServerTaskType.CrowdStrikeReport));
            }
            else if (serverTaskType != ServerTaskType.Undefined)
            {
                query = query.Where(x => x.Type == serverTaskType);
            }

            // Tasks created by the default remote admin account are hidden from every user except
            // that account itself.
            var adminUser = await _context.Users.FirstOrDefaultAsync(x => x.Name.Equals(GeneralVariables.DefaultRemoteAdmin));
            if (adminUser != null && user.Id != adminUser.Id)
                query = query.Where(x => x.CreatedByUserId != adminUser.Id);

            // The projection to ServerTaskDto runs in the query, and the DataTableQuery call
            // receives it with an identity selector.
            DataTableQueryResult<ServerTaskDto> result = await DataTableQuery.ExecuteAsync(this,
                query.ProjectTo<ServerTaskDto>(_mapper.ConfigurationProvider), x => x, false);

            return Ok(result);
        }

        [HttpGet]
        [Route("servertasks/last30Days")]
        public async Task<IActionResult> GetServerTasksLast30Days()
        {
            User user = await this.FindAuthenticatedUserAsync(_context);

            // Access is checked against the ServerTasks page rather than the Tasks page.
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ServerTasks, null);

            var userHelperObject = await UserHelper.CheckUserAdmin(_context, user.Id);

            if (!string.IsNullOrEmpty(userHelperObject.Message))
                return BadRequest(userHelperObject.Message);

            var startTime = GeneralVariables.GetThirtyDaysAgo();

            var serverTasksQuery = _context.ServerTasks
                .Include(x => x.ServerTaskEntries).Where(x => x.CreationTime >= startTime).AsNoTracking();

            // Unlike GetServerTasks, a permitted non-admin here sees every user's tasks from the
            // last thirty days; only a user who is neither admin nor permitted is limited to their
            // own.
            if (!userHelperObject.IsAdmin && !userHelperObject.IsPermitted)
            {
                serverTasksQuery = serverTasksQuery.Where(x => x.CreatedByUserId == user.Id);
            }

            var result =
                await DataTableQuery.ExecuteAsync(this, serverTasksQuery.ProjectTo<ServerTaskDto>(_mapper.ConfigurationProvider), 
                    x => x, false);

            return Ok(result);
        }

        [HttpGet("deactivatedUsers")]
        public async Task<IActionResult> GetDeactivatedUsers()
        {
            User user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Users, null);

            var userHelperObject = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(userHelperObject.Message))
                return BadRequest(userHelperObject.Message);

            // Selects user-domain Warning entries of action InactiveUser that have no host
            // address.
            var query = _context.AuditLogs.Where(log =>
                    log.AuditLogDomain == AuditLogDomain.User &&
                    log.AuditLogSeverity == AuditLogSeverity.Warning &&
                    log.AuditLogActionType == AuditLogActionType.InactiveUser &&
                    log.HostAddress == null)
                .AsNoTracking();

            // A failure while running the query returns 500 with the exception message instead of
            // throwing.
            try
            {
                DataTableQueryResult<DeactivatedUsersDto> result = await DataTableQuery.ExecuteAsync(this, query.ProjectTo<DeactivatedUsersDto>(_mapper.ConfigurationProvider), x => x, false);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Error: " + ex.Message);
            }
        }

        [HttpPost]
        [Route("{reportType}/createReport")]
        public async Task<IActionResult> CreateReport(ReportType reportType, [FromBody] CustomReportDto customReportDto)
        {
            // The audit log is built before validation so the invalid-input handler can record it
            // with the caller's address.
            AuditLog auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Create,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Reports
            };
            var user = await this.FindAuthenticatedUserAsync(_context);

            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            }
            UserHelper.CheckUserPermission(_context, user, PageId.Reports, PageId.Undefined, auditLog);

            // A missing group list becomes empty so the permission check and the Any calls below
            // do not throw.
            if (customReportDto.SelectedGroups == null)
            {
                customReportDto.SelectedGroups = new List<Guid>();
            }

            await UserHelper.CheckUserPermittedGroupAsync(_context, user, null, customReportDto?.SelectedGroups);

            // Whether any groups were chosen is passed on when the server task is resolved.
            ServerTask serverTask = await TaskHelper.GetServerTaskValue(_context, user, reportType, customReportDto.SelectedGroups.Any(), customReportDto.ReportExportType);
            ReportCreation report = new ReportCreation(serverTask, reportType, customReportDto, GraphicalReportType.Undefined, null);

            // With no groups chosen, a user limited to permitted groups gets all of them:
            // selecting none with permitted groups A and B reports on A and B; a user with no
            // permitted groups gets the empty list.
            if (!customReportDto.SelectedGroups.Any() && user.PermittedGroups.Any())
            {
                report.GroupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
            }
            else
            {
                report.GroupIds = customReportDto.SelectedGroups;
            }

            // Extra filter values are read from the query string, not the body.
            report.ReportByFilter = this.Request.Query.GetFromQueryString<ReportByFilter>();
            await TaskHelper.CreateReport(report, user, String.Empty);

            // The audit entry is written as Information, carrying the task name, only after the
            // report was started.
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = serverTask.Name;
            await _context.CreateAuditLogAsync(auditLog, user);
            return Ok(true);
        }

        [HttpPost]
        [Route("createCustomReport")]
        public async Task<IActionResult> CreateCustomReport([FromBody] CustomReportDto customReportDto)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            // The audit log carries only the host address; it is used only if validation fails.
            AuditLog auditLog = new AuditLog
            {
                HostAddress = this.GetRemoteIpAddressInt()
            };

            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            }

            UserHelper.CheckUserPermission(_context, user, PageId.Reports, PageId.Undefined, null);

            await UserHelper.CheckUserPermittedGroupAsync(_context, user, null, customReportDto?.SelectedGroups);

            // This null check comes after the group permission check, so that check can receive a
            // null list.
            if (customReportDto.SelectedGroups == null)
            {
                customReportDto.SelectedGroups = new List<Guid>();
            }
            // One ServerTask of type Custom is shared by every report started below.
            ServerTask serverTask = await TaskHelper.GetServerTaskValue(_context, user, ReportType.Custom, customReportDto.SelectedGroups.Any(), customReportDto.ReportExportType);
            // One status entry is created per requested type, all Waiting; the same list is passed
            // to every ReportCreation, so each reporter sees the others' states.
            List<CustomReport> customReports = new List<CustomReport>();
            customReportDto.ReportTypes.ForEach(x =>
            {
                customReports.Add(new CustomReport { ReportType = x, Status = ServerTaskStatus.Waiting });
            });

            foreach (ReportType report in customReportDto.ReportTypes)
            {
                // If a type is listed twice, FirstOrDefault returns the first entry both times, so
                // the second entry for that type stays Waiting.
                var item = customReports.FirstOrDefault(x => x.ReportType == report);
                if (item != null)
                {
                    // The entry is marked started; the reporter marks it Finished once its file is
                    // written, and the last one to finish packs them all.
                    item.Status = ServerTaskStatus.Started;
                    ReportCreation creation = new ReportCreation(serverTask, report, customReportDto, GraphicalReportType.Undefined, customReports);

                    // Group selection follows the same rule as CreateReport, repeated for each
                    // report.
                    if (!customReportDto.SelectedGroups.Any() && user.PermittedGroups.Any())
                    {
                        creation.GroupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
                    }
                    else
                    {
                        creation.GroupIds = customReportDto.SelectedGroups;
                    }

                    await TaskHelper.CreateReport(creation, user, String.Empty);
                }
            }
            // Returns 200 with no body, whereas CreateReport returns true.
            return Ok();
        }
    }
}
