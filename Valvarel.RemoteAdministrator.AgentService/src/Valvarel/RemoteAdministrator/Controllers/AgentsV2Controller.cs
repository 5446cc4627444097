/*
 * Receives state snapshots that agents push about themselves, their device and their installed
 * applications, and writes them into the database. Each public endpoint accepts POST or PATCH
 * under the "Agent" authorization policy and passes the route id and body straight to a private
 * handler. The agent handler copies antivirus versions and protection flags onto the agent row and
 * derives its state. The applications handler reconciles installed applications, either as a full
 * list or as per-item changes. Unless the agent type is AutonomousModified, it then runs policy
 * management and returns the resulting settings.
 */
using Valvarel.RemoteAdministrator.AgentService.Extensions;
using Valvarel.RemoteAdministrator.AgentService.Helpers;
using Valvarel.RemoteAdministrator.AgentService.Models;
using Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.AgentService.Data;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Controllers
{
    [Route("api/Agents/V2")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public partial class AgentsV2Controller : Controller
    {
        /// <summary>
        /// Shared by every handler: edits are tracked here and only reach the database when a
        /// handler calls SaveChangesAsync.
        /// </summary>
        private readonly ValvarelDbContext _context;
        private readonly IMapper _mapper;

        public AgentsV2Controller(ValvarelDbContext context, IMapper mapper)
        {
            _context = context;
            _mapper = mapper;
        }

        // POST: api/Agents/V2/5CA94D50-FB85-47DE-AFF9-D9BBDD508998/agent/state
        [Authorize(Policy = "Agent")]
        [HttpPost("{agentId}/agent/state")]
        [HttpPatch("{agentId}/agent/state")]
        public async Task<IActionResult> SyncAgent(Guid agentId, [FromBody] AgentSnapshotV2 snapshot)
        {
            // Results are 400 for a missing body, 404 for an unknown agent id, and otherwise 200
            // with no body.
            return await PrivateSyncAgent(agentId, snapshot);
        }

        // POST: api/Agents/V2/5CA94D50-FB85-47DE-AFF9-D9BBDD508998/device/state
        [Authorize(Policy = "Agent")]
        [HttpPost("{agentId}/device/state")]
        [HttpPatch("{agentId}/device/state")]
        public async Task<IActionResult> SyncDevice(Guid agentId, [FromBody] AgentDeviceSnapshotV2 snapshot)
        {
            // Forwards to Synchronize unchanged.
            return await Synchronize(agentId, snapshot);
        }

        // POST: api/Agents/V2/5CA94D50-FB85-47DE-AFF9-D9BBDD508998/applications/state
        [Authorize(Policy = "Agent")]
        [HttpPost("{agentId}/applications/state")]
        [HttpPatch("{agentId}/applications/state")]
        public async Task<IActionResult> SyncSyncApplications(Guid agentId, [FromBody] AgentApplicationsSnapshotV2 snapshot)
        {
            // Returns a settings DTO, or true for AutonomousModified agents, after reconciling the
            // application list.
            return await PrivateSyncApplications(agentId, snapshot);
        }

        private async Task<IActionResult> PrivateSyncApplications(Guid agentId, AgentApplicationsSnapshotV2 snapshot)
        {
            // A missing body is rejected before any database access.
            if (snapshot == null)
            {
                return BadRequest();
            }

            // The device's installed applications must be loaded because the full sync below
            // compares against agent.Device.InstalledApplications.
            var agent = await _context.Agents
                .Include(x => x.Device)
                .ThenInclude(x => x.InstalledApplications)
                .Include(x => x.Device.WindowsUpdates)
                .FirstOrDefaultAsync(x => x.Id == agentId);

            if (agent == null)
            {
                return NotFound();
            }

            // For a new agent the snapshot is treated as the complete list. A null list is passed
            // as an empty one, so the synchronizer always receives a list.
            if (snapshot.IsNewAgent)
            {
                var installedApplicationSynchronizer = new InstalledApplicationSynchronizer(agent.Device);
                installedApplicationSynchronizer.Sync(snapshot.InstalledApplications ?? new List<InstalledApplicationDto>(), agent.Device.InstalledApplications);
            }
            else
            {
                // For a known agent the snapshot holds per-item changes, and a null list means
                // nothing changed.
                if (snapshot.InstalledApplications != null)
                {
                    foreach (var installedApplication in snapshot.InstalledApplications)
                    {
                        // Each entry is matched by ProductId on this device with its own database
                        // query. Items added in this loop are not saved yet, so a second entry
                        // with the same ProductId in one snapshot also finds nothing.
                        var dbInstalledApplication = await _context.InstalledApplications.FirstOrDefaultAsync(x => x.ProductId == installedApplication.ProductId && x.DeviceId == agent.DeviceId);

                        // Four cases: not stored and not deleted adds a row; not stored and
                        // deleted is ignored; stored and deleted removes it; stored and not
                        // deleted overwrites Name, Publisher and Version.
                        if (dbInstalledApplication == null && !installedApplication.IsDeleted)
                        {
                            _context.InstalledApplications.Add(new Models.InstalledApplication
                            {
                                DeviceId = agent.DeviceId,
                                Name = installedApplication.Name,
                                ProductId = installedApplication.ProductId,
                                Publisher = installedApplication.Publisher,
                                Version = installedApplication.Version
                            });
                        }
                        else if (dbInstalledApplication != null)
                        {
                            if (installedApplication.IsDeleted)
                            {
                                _context.InstalledApplications.Remove(dbInstalledApplication);
                            }
                            else
                            {
                                dbInstalledApplication.Name = installedApplication.Name;
                                dbInstalledApplication.Publisher = installedApplication.Publisher;
                                dbInstalledApplication.Version = installedApplication.Version;
                            }
                        }
                    }
                }
            }

            // AutonomousModified agents keep the application changes but skip policy handling and
            // receive a bare true.
            if(agent.Type == AgentType.AutonomousModified)
            {
                await _context.SaveChangesAsync();
                return Ok(true);
            }

            // ManagePolicies fills this object, and the settings builders below read it, so it
            // must be built first.
            PolicyManagement policyManagement = new PolicyManagement();

            await ManagePolicies(agent, policyManagement);

            // The application and policy changes are saved before the settings query receives the
            // context.
            await _context.SaveChangesAsync();

            // Android and iOS devices get the mobile settings shape. Every other platform gets the
            // agent settings shape.
            if (agent.Device.PlatformType == DevicePlatform.Android || agent.Device.PlatformType == DevicePlatform.Ios)
            {
                SettingAgentMobileDto dataToReturnToAgentMobile = await PolicyHelper.GetSettingsOfPolicyForMobile(_context, agent, policyManagement);
                return Ok(dataToReturnToAgentMobile);
            }

            SettingAgentDto dataToReturn = await PolicyHelper.GetSettingsOfPolicyForAgent(_context, agent, policyManagement);
            return Ok(dataToReturn);
        }

        private async Task<IActionResult> PrivateSyncAgent(Guid agentId, AgentSnapshotV2 snapshot)
        {
            if (snapshot == null)
            {
                return BadRequest();
            }

            var agent = await _context.Agents.FirstOrDefaultAsync(x => x.Id == agentId);

            if (agent == null)
            {
                return NotFound();
            }

            // One timestamp taken per request becomes LastSeenTime.
            var now = DateTime.UtcNow;

            // A snapshot without an Antivirus section sets all five version fields to null.
            agent.AntivirusDatabaseVersion = snapshot.Antivirus?.DatabaseVersion;
            agent.AntivirusEngineVersion = snapshot.Antivirus?.EngineVersion;
            agent.GbsDatabaseVersion = snapshot.Antivirus?.GbsDatabaseVersion;
            agent.PesDatabaseVersion = snapshot.Antivirus?.PesDatabaseVersion;
            agent.UasDatabaseVersion = snapshot.Antivirus?.UasDatabaseVersion;

            // The caller's address as seen by this request, not a value from the snapshot, becomes
            // HostAddress.
            var remoteIP = this.GetRemoteIpAddressInt();

            var state = snapshot.State;
            // A reported Running agent whose antivirus needs an update is stored as UpdateNeeded.
            // For example, State Running with NeedUpdate true gives UpdateNeeded, while a reported
            // state other than Running is kept as is.
            if (snapshot.Antivirus != null && snapshot.Antivirus.NeedUpdate && state == AgentState.Running)
            {
                state = AgentState.UpdateNeeded;
            }

            // The helper gets the derived state while agent.State still holds the previously
            // stored state, so it runs before the assignment below.
            await AgentHelper.SetUpdateSubtasksOfAgent(agent, state, _context);

            agent.State = state;
            agent.IsWebProtectionEnabled = snapshot.IsWebProtectionEnabled;
            agent.IsPersonalFirewallActive = snapshot.IsPersonalFirewallActive;
            agent.IsEmailProtectionEnabled = snapshot.IsEmailProtectionEnabled;
            agent.IsRealtimeProtectionEnabled = snapshot.IsRealtimeProtectionEnabled;
            // Without an Antivirus section this is stored as false.
            agent.IsAntivirusNeedToUpdate = snapshot.Antivirus?.NeedUpdate ?? false;
            agent.LastSeenTime = now;
            agent.HostAddress = remoteIP;
            agent.NotificationState = snapshot.NotificationState;
            agent.IsSystemTrayDisabled = snapshot.IsSystemTrayDisabled;
            agent.IsExternalDriveManagementAllowed = snapshot.IsExternalDriveManagementAllowed;
            // All agent fields are written in one save, and the response carries no body.
            await _context.SaveChangesAsync();

            return Ok();
        }

        async void DeleteUnwantedDevicePolicy(IEnumerable<DevicePolicy> devicePolicies)
        {
            _context.DevicePolicies.RemoveRange(devicePolicies);
            await _context.SaveChangesAsync();
        }

        // Fills the policy lists the settings are built from (PolicyHelper.ManagePolicies).
        private Task ManagePolicies(Agent agent, PolicyManagement pm) => PolicyHelper.ManagePolicies(_context, agent, pm);
    }
}
