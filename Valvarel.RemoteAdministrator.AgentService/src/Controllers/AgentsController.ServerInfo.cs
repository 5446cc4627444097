/*
 * Answers an HTTP GET for one agent's server details. It loads the agent together with its device
 * from the database context and replies 404 when no agent has that ID. Otherwise it copies agent
 * and device fields into an update DTO and returns it with 200, using default values when the
 * agent has no device.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.AgentService.Diagnostics;
using Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Diagnostics;

namespace Valvarel.RemoteAdministrator.AgentService.Controllers
{
    public partial class AgentsController : Controller
    {
        /// <summary>
        /// Retrieves server info of an agent
        /// </summary>
        /// <param name="agentId"> agent GUID </param>
        /// <returns>On success, server info of the agent </returns>
        /// <response code="200">On success, server info of the agent</response>
        /// <response code="404">If the agent ID NOT FOUND</response>
        [HttpGet("{agentId}/serverinfo")]
        public async Task<IActionResult> GetServerInfo(Guid agentId)
        {
            // Include loads the related device in the same query, so the device fields read below
            // are available from this one lookup.
            var agent = await _context.Agents.Include(x => x.Device).FirstOrDefaultAsync(x => x.Id == agentId);

            if (agent is null)
                return NotFound();

            // An agent without a device gets Undefined rather than passing missing platform data
            // to PlatformInfo.
            var operatingSystem = agent.Device != null ? PlatformInfo.GetOperatingSystem(agent.Device.PlatformType, agent.Device.PlatformVersion) : ValvarelOperatingSystem.Undefined;

            // When Device is null, Architecture becomes Undefined and Language falls back to the
            // English culture, while the DeviceUniqueId helper is still passed the null device.
            var serverInfo = new UpdateServerAgentDto
            {
                Id = agent.Id,
                Architecture = agent.Device?.Architecture ?? DeviceArchitecture.Undefined,
                Language = agent.Device?.Language.GetCulture() ?? Language.English.GetCulture(),
                OperatingSystem = operatingSystem,
                AntivirusEngineVersion = agent.AntivirusEngineVersion,
                DeviceUniqueId = Diagnostics.DeviceInfo.GetDeviceUniqueId(agent.Device),
                GmsDatabaseVersion = agent.AntivirusDatabaseVersion,
                GbsDatabaseVersion = agent.GbsDatabaseVersion,
                HostAddress = agent.HostAddressIpAddress,
                PesDatabaseVersion = agent.PesDatabaseVersion,
                Type = agent.Type,
                UasDatabaseVersion = agent.UasDatabaseVersion,
            };

            return Ok(serverInfo);
        }
    }
}
