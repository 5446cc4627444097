/*
 * Records the state reports that agents send about their subtasks, and returns out-of-office
 * policy settings to agents. The three state endpoints, plus the location and SSN-lock endpoints,
 * all route through ChangeTaskStateAsync. That method loads the agent and subtask from _context,
 * applies side effects by state and task type, saves, and mirrors the subtask into Redis when
 * Redis is in use. UpdateLocation and UpdateSsnLock call it first, then make their own changes on
 * the same context and save a second time. The two out-of-office endpoints build a
 * PolicyManagement with out-of-office enabled, let ManagePolicies fill it, save, and return mobile
 * or desktop settings depending on the device platform.
 */
using Valvarel.RemoteAdministrator.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.AgentService.Helpers;
using Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Valvarel.RemoteAdministrator.Common.Helpers;
using Valvarel.RemoteAdministrator.Models.Helpers;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.AgentService.Workflow;
using Valvarel.RemoteAdministrator.Data;
using Encoding = System.Text.Encoding;
using File = System.IO.File;

namespace Valvarel.RemoteAdministrator.AgentService.Controllers
{
    public partial class AgentsController : Controller
    {
        /// <summary>
        /// Shared handler for the state endpoints. It returns NotFound when the agent or the
        /// subtask is missing, BadRequest for a state other than Started, Completed or Failed, and
        /// Ok otherwise, including when the subtask was already completed.
        /// </summary>
        private async Task<IActionResult> ChangeTaskStateAsync(Guid agentId, Guid taskId, AgentTaskState state)
        {
            // The agent is loaded first because the state switch reads its version and sets its
            // flags, and the same context later saves those changes.
            var agent = await _context.Agents.FirstOrDefaultAsync(x => x.Id == agentId);
            if (agent == null)
            {
                return NotFound();
            }

            // For Started and Completed reports, a day-type scheduled task whose id equals taskId
            // gets its LastRunTime stamped and saved here. This happens before the subtask is
            // looked up, so the update persists even if the call then returns NotFound for the
            // subtask.
            if (state == AgentTaskState.Completed || state == AgentTaskState.Started)
            {
                var taskStatus = await _context.ScheduledTaskProperties
                    .Include(x => x.ScheduledTask)
                    .FirstOrDefaultAsync(x => x.ScheduledTaskId == taskId);
                if (taskStatus is { ScheduledTask: not null, TimeType: TimeType.Day })
                {
                    taskStatus.ScheduledTask.LastRunTime = DateTime.UtcNow;
                    await _context.SaveChangesAsync();
                }
            }

            // The subtask must belong to this agent; a task id owned by another agent gives
            // NotFound.
            var subtask = await _context.AgentSubtasks.FirstOrDefaultAsync(x => x.Id == taskId && x.AgentId == agentId);
            if (subtask == null)
            {
                return NotFound();
            }

            // A completed subtask is final. Repeated or later reports, including Failed, return Ok
            // without changing times, state, agent flags or Redis.
            if (subtask.State == AgentTaskState.Completed)
            {
                return Ok();
            }

            // One timestamp is taken so StartTime and FinishTime set in the same call share one
            // clock reading.
            var now = DateTime.UtcNow;
            switch (state)
            {
                case AgentTaskState.Started:
                    {
                        var version = DevicesModelHelper.GetAgentVersion(agent);
                        if (subtask.Type == AgentTaskType.Uninstallation)
                        {
                            // Operator precedence groups this as (endpoint product and agent
                            // version below the minimum) or mobile product. The Completed branch
                            // uses the opposite version test. So older endpoint agents schedule
                            // removal at start, newer ones on completion, and mobile agents on
                            // both reports.
                            if (subtask.Arguments.Contains(ProductIdVariables.EndpointProductId) && version < GeneralVariables.MinAppVersionForEndpointUninstallation ||
                                subtask.Arguments.Contains(ProductIdVariables.MobileProductId))
                            {
                                var detailDevice = _context.Devices.FirstOrDefault(x => x.Agents.Any(y => y.Id == agent.Id));
                                // The delay in minutes defaults to the host setting. It is
                                // replaced by the partner's RequestSyncTimeInterval only when the
                                // device, its group, the group's user, that user's settings row
                                // and its deserialized JSON all exist.
                                var remoteSyncTimeInterval = ValvarelWebHost.RemoteSyncTimeInterval();
                                if (detailDevice != null)
                                {
                                    if (detailDevice.GroupId != null)
                                    {
                                        var deviceGroup = await _context.Groups.FirstOrDefaultAsync(x => x.Id == detailDevice.GroupId);
                                        if (deviceGroup != null)
                                        {
                                            if (deviceGroup.UserId != null)
                                            {
                                                var settingsForPartnerUser = await _context.SettingsForPartnerUser
                                                    .FirstOrDefaultAsync(x => x.UserId == deviceGroup.UserId);
                                                if (settingsForPartnerUser != null)
                                                {
                                                    var settingsForPartner = JsonConvert.DeserializeObject<SettingTypeForPartner>(settingsForPartnerUser.Value);
                                                    // A settings row whose JSON deserializes to null
                                                    // keeps the default interval.
                                                    if (settingsForPartner != null)
                                                    {
                                                        remoteSyncTimeInterval = settingsForPartner.RequestSyncTimeInterval;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // The same interval sets the delay and is passed to RemoveAgents;
                                // with an interval of 5, removal runs about 5 minutes later. The
                                // request does not wait for it.
                                WorkflowTaskScheduler.Schedule(TimeSpan.FromMinutes((double)remoteSyncTimeInterval), async () => { await DevicesHelper.RemoveAgents(agent, remoteSyncTimeInterval); }, true);
                            }
                        }
                        // StartTime is set on every Started report, so a second Started report
                        // overwrites the earlier start time.
                        subtask.StartTime = now;
                        break;
                    }
                case AgentTaskState.Completed:
                    {
                        // With no Started report, StartTime is still DateTime.MinValue. It is set
                        // one second before the finish time, so a finish at t records a start at t
                        // minus one second instead of a span from MinValue.
                        if (subtask.StartTime == DateTime.MinValue)
                        {
                            subtask.StartTime = now.AddSeconds(-1);
                        }
                        subtask.FinishTime = now;
                        // Task types not listed below only get their times and state updated.
                        switch (subtask.Type)
                        {
                            // These cases copy the completed toggle onto the agent's flags; the
                            // flags are saved together with the subtask state below.
                            case AgentTaskType.EnableNotifications:
                                {
                                    agent.NotificationState = true;
                                    break;
                                }
                            case AgentTaskType.DisableNotifications:
                                {
                                    agent.NotificationState = false;
                                    break;
                                }
                            case AgentTaskType.DisableExternalDriveManagement:
                                {
                                    agent.IsExternalDriveManagementAllowed = false;
                                    break;
                                }
                            case AgentTaskType.EnableExternalDriveManagement:
                                {
                                    agent.IsExternalDriveManagementAllowed = true;
                                    break;
                                }
                            case AgentTaskType.EnableSystemTray:
                                {
                                    agent.IsSystemTrayDisabled = false;
                                    break;
                                }
                            case AgentTaskType.DisableSystemTray:
                                {
                                    agent.IsSystemTrayDisabled = true;
                                    break;
                                }
                            case AgentTaskType.DeleteFromWhiteList:
                                {
                                    // Arguments holds JSON with the client ids to drop. Each
                                    // matching whitelist row for this agent is removed, and ids
                                    // with no row are skipped.
                                    var whitelistIds = JsonConvert.DeserializeObject<WhiteListTaskArgumentDto>(subtask.Arguments);
                                    foreach (var clientId in whitelistIds.Ids)
                                    {
                                        var whiteListDatum = await _context.WhiteListData.FirstOrDefaultAsync(x => x.AgentId == subtask.AgentId && x.ClientId == clientId);
                                        if (whiteListDatum != null) _context.WhiteListData.Remove(whiteListDatum);
                                    }

                                    break;
                                }
                            case AgentTaskType.Uninstallation:
                                {
                                    var version = DevicesModelHelper.GetAgentVersion(agent);
                                    if (subtask.Type == AgentTaskType.Uninstallation)
                                    {
                                        // Mirror of the Started test with >=. Endpoint agents at
                                        // or above the minimum version, and mobile agents,
                                        // schedule removal once uninstallation completes, using
                                        // the same interval lookup as above.
                                        if (subtask.Arguments.Contains(ProductIdVariables.EndpointProductId) && version >= GeneralVariables.MinAppVersionForEndpointUninstallation ||
                                            subtask.Arguments.Contains(ProductIdVariables.MobileProductId))
                                        {
                                            var detailDevice = _context.Devices.FirstOrDefault(x => x.Agents.Any(y => y.Id == agent.Id));
                                            var remoteSyncTimeInterval = ValvarelWebHost.RemoteSyncTimeInterval();
                                            if (detailDevice != null)
                                            {
                                                if (detailDevice.GroupId != null)
                                                {
                                                    var deviceGroup = await _context.Groups.FirstOrDefaultAsync(x => x.Id == detailDevice.GroupId);
                                                    if (deviceGroup != null)
                                                    {
                                                        if (deviceGroup.UserId != null)
                                                        {
                                                            var settingsForPartnerUser = await _context.SettingsForPartnerUser
                                                                .FirstOrDefaultAsync(x => x.UserId == deviceGroup.UserId);
                                                            if (settingsForPartnerUser != null)
                                                            {
                                                                var settingsForPartner = JsonConvert.DeserializeObject<SettingTypeForPartner>(settingsForPartnerUser.Value);
                                                                if (settingsForPartner != null)
                                                                {
                                                                    remoteSyncTimeInterval = settingsForPartner.RequestSyncTimeInterval;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            WorkflowTaskScheduler.Schedule(TimeSpan.FromMinutes((double)remoteSyncTimeInterval), async () => { await DevicesHelper.RemoveAgents(agent, remoteSyncTimeInterval); }, true);
                                        }
                                    }

                                    break;
                                }
                        }

                        break;
                    }
                case AgentTaskState.Failed:
                    // Failed gets the same start-time backfill and finish time as Completed, but
                    // no type-specific side effects.
                    if (subtask.StartTime == DateTime.MinValue)
                    {
                        subtask.StartTime = now.AddSeconds(-1);
                    }
                    subtask.FinishTime = now;
                    break;
                default:
                    // Returning here skips the state assignment, the save and the Redis update.
                    return BadRequest();
            }

            // State is assigned after the switch, so the default case leaves the subtask
            // untouched. Agent flag changes, whitelist removals and the new state are written in
            // one SaveChanges call.
            subtask.State = state;
            await _context.SaveChangesAsync();

            // The Redis copy is updated only after the database save completes, so a save that
            // throws leaves the cache as it was.
            if (ValvarelWebHost.IsRedisInUse())
            {
                RedisHelper.ChangeAgentSubTaskWithAgentId(agentId, subtask);
            }

            return Ok();
        }

        /// <summary>
        /// Sets state of agent's task to running.
        /// </summary>
        /// <param name="agentId">Id of agent.</param>
        /// <param name="taskId">Id of task.</param>
        /// <returns>Returns asynchronous operation.</returns>
        [Authorize(Policy = "Agent")]
        [HttpPut("{agentId}/tasks/{taskId}/started")]
        [HttpPatch("{agentId}/tasks/{taskId}/started")]
        public Task<IActionResult> StartAgentTask(Guid agentId, Guid taskId)
        {
            // The PUT and PATCH routes both land here, as in the completed and failed endpoints
            // below.
            return ChangeTaskStateAsync(agentId, taskId, AgentTaskState.Started);
        }

        /// <summary>
        /// Sets state of agent's task to completed.
        /// </summary>
        /// <param name="agentId">Id of agent.</param>
        /// <param name="taskId">Id of task.</param>
        /// <returns>Returns asynchronous operation.</returns>
        [Authorize(Policy = "Agent")]
        [HttpPut("{agentId}/tasks/{taskId}/completed")]
        [HttpPatch("{agentId}/tasks/{taskId}/completed")]
        public Task<IActionResult> CompleteAgentTask(Guid agentId, Guid taskId)
        {
            return ChangeTaskStateAsync(agentId, taskId, AgentTaskState.Completed);
        }

        /// <summary>
        /// Sets state of agent's task to Failed.
        /// </summary>
        /// <param name="agentId">Id of agent.</param>
        /// <param name="taskId">Id of task.</param>
        /// <returns>Returns asynchronous operation.</returns>
        [Authorize(Policy = "Agent")]
        [HttpPut("{agentId}/tasks/{taskId}/failed")]
        [HttpPatch("{agentId}/tasks/{taskId}/failed")]
        public Task<IActionResult> FailedAgentTask(Guid agentId, Guid taskId)
        {
            return ChangeTaskStateAsync(agentId, taskId, AgentTaskState.Failed);
        }
        /// <summary>
        /// Sets state of agent's task to completed.
        /// </summary>
        /// <param name="agentId">Id of agent.</param>
        /// <param name="taskId">Id of task.</param>
        /// <param name="deviceLocation">Location of device.</param>
        /// <returns>Returns asynchronous operation.</returns>
        [Authorize(Policy = "Agent")]
        [HttpPut("{agentId}/updateLocation/{taskId}/completed")]
        public async Task<IActionResult> UpdateLocation(Guid agentId, Guid taskId, [FromBody] DeviceLocationDto deviceLocation)
        {
            // The result of the state change is not used. If the subtask is missing or already
            // completed, the location is still stored; a missing agent surfaces through the
            // NotFound below.
            await ChangeTaskStateAsync(agentId, taskId, AgentTaskState.Completed);
            // Projects to the device that owns the agent; this is null when no agent has this id.
            var detailDevice = await _context.Agents.Include(x => x.Device).Where(x => x.Id == agentId).Select(x => x.Device).FirstOrDefaultAsync();
            if (detailDevice == null)
            {
                return NotFound();
            }
            detailDevice.DeviceLocations.Add(new DeviceLocation
            {
                DeviceId = detailDevice.Id,
                Latitude = deviceLocation.Latitude,
                Longitude = deviceLocation.Longitude,
            });
            // The history limit comes from the MaximumLocationHistory setting; a missing row or a
            // non-integer value falls back to the default constant.
            if (!int.TryParse(_context.Settings.FirstOrDefault(x => x.Key == "MaximumLocationHistory")?.Value, out var max))
            {
                max = GeneralVariables.MaximumLocationHistoryCountRestore;
            }

            // Only the single oldest entry by CreationTime is removed per call. With a limit of
            // 100 and 101 entries after the add, one is dropped to return to 100; a list already
            // further above the limit shrinks by one per report.
            if (detailDevice.DeviceLocations.Count > max)
            {
                detailDevice.DeviceLocations.Remove(detailDevice.DeviceLocations.OrderBy(x => x.CreationTime).FirstOrDefault());
            }
            await _context.SaveChangesAsync();
            return Ok();
        }
        /// <summary>
        /// Sets state of agent's task to completed.
        /// </summary>
        /// <param name="agentId">Id of agent.</param>
        /// <param name="taskId">Id of task.</param>
        /// <returns>Returns asynchronous operation.</returns>
        [Authorize(Policy = "Agent")]
        [HttpPut("{agentId}/updateSsnLockStatus/{taskId}")]
        public async Task<IActionResult> UpdateSsnLock(Guid agentId, Guid taskId)
        {
            // As in UpdateLocation, the state result is ignored and the agent is looked up again
            // for this endpoint's own change.
            await ChangeTaskStateAsync(agentId, taskId, AgentTaskState.Completed);
            var agent = await _context.Agents.FirstOrDefaultAsync(x => x.Id == agentId);
            if (agent == null)
            {
                return NotFound();
            }

            // The subtask is re-read after the state change on the same context, so the Redis copy
            // below carries whatever state that change saved.
            var detailTask = await _context.AgentSubtasks.FirstOrDefaultAsync(x => x.Id == taskId && x.AgentId == agentId);
            if (detailTask != null)
            {
                // The lock flag is true only for an EnableSsnLock task; any other task type
                // reported on this route turns it off.
                agent.IsSsnLockEnable = detailTask.Type == AgentTaskType.EnableSsnLock;
                await _context.SaveChangesAsync();
                if (ValvarelWebHost.IsRedisInUse())
                {
                    RedisHelper.ChangeAgentSubTaskWithAgentId(agentId, detailTask);
                }
            }

            return Ok();
        }
        /// <summary>
        /// Gets policy by Agent's platform type.
        /// </summary>
        /// <param name="agentId">Id of agent.</param>
        [Authorize(Policy = "Agent")]
        [HttpPost("{agentId}/state/outofoffice")]
        public async Task<IActionResult> GetOutOfOfficePolicies(Guid agentId)
        {
            // A missing agent yields BadRequest here, not NotFound as in the state endpoints.
            var agent = await _context.Agents.Include(x => x.Device).FirstOrDefaultAsync(x => x.Id == agentId);
            if (agent == null)
            {
                return BadRequest();
            }
            // The out-of-office flag is set before ManagePolicies fills this object, and the same
            // object is then handed to the settings builders.
            PolicyManagement pm = new PolicyManagement();
            pm.IsOutOfOfficeEnabled = true;

            // No active user is known on this route, so an empty name is passed; the v550 route
            // passes the one from the posted snapshot.
            await ManagePolicies(agent, pm, string.Empty);
            // Changes tracked by the context during policy handling are saved before the settings
            // are read back.
            await _context.SaveChangesAsync();

            // Android and iOS devices get the mobile settings; every other platform gets the
            // desktop agent settings.
            if (agent.Device.PlatformType == DevicePlatform.Android || agent.Device.PlatformType == DevicePlatform.Ios)
            {
                var settings = await PolicyHelper.GetSettingsOfPolicyForMobile(_context, agent, pm);
                return Ok(settings);
            }

            var resultSettings = await PolicyHelper.GetSettingsOfPolicyForAgent(_context, agent, pm);
            return Ok(resultSettings);
        }

        /// <summary>
        /// Gets policies of agent for new versions of agent.
        /// </summary>
        [Authorize(Policy = "Agent")]
        [HttpPost("{agentId}/state/outofoffice/v550")]
        public async Task<IActionResult> GetOutOfOfficePoliciesForNewVersion(Guid agentId, [FromBody] AgentSnapshot snapshot)
        {
            // Same flow as GetOutOfOfficePolicies, except that the active user name comes from the
            // posted snapshot.
            var agent = await _context.Agents.Include(x => x.Device).FirstOrDefaultAsync(x => x.Id == agentId);
            if (agent == null)
            {
                return BadRequest();
            }
            var pm = new PolicyManagement();
            pm.IsOutOfOfficeEnabled = true;

            await ManagePolicies(agent, pm, snapshot.ActiveUser);
            await _context.SaveChangesAsync();

            if (agent.Device.PlatformType == DevicePlatform.Android || agent.Device.PlatformType == DevicePlatform.Ios)
            {
                var settings = await PolicyHelper.GetSettingsOfPolicyForMobile(_context, agent, pm);
                return Ok(settings);
            }

            var resultSettings = await PolicyHelper.GetSettingsOfPolicyForAgent(_context, agent, pm);
            return Ok(resultSettings);
        }

        // Fills the policy lists the settings are built from (PolicyHelper.ManagePolicies).
        private Task ManagePolicies(Agent agent, PolicyManagement pm, string activeUser) => PolicyHelper.ManagePolicies(_context, agent, pm, activeUser);
    }
}
