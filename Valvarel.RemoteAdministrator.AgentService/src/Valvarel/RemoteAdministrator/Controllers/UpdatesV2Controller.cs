using Valvarel.RemoteAdministrator.AgentService.Models;
using Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;
using Valvarel.RemoteAdministrator.AgentService.Updater;
using Valvarel.RemoteAdministrator.AgentService.Workflow;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Models;
using weltaRel.ExceptionHandler;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using AutoMapper;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Controllers;

/// <summary>
/// Every action needs an authenticated caller unless it opts out; the MVC filter in Startup also
/// enforces the "CST" scheme globally.
/// </summary>
[Authorize]
[Route("api/Updates/V2")]

[ApiExplorerSettings(IgnoreApi = true)]
public class UpdatesV2Controller : Controller
{
    private readonly ValvarelDbContext _context;
    private readonly IMapper _mapper;

    public UpdatesV2Controller(ValvarelDbContext context,IMapper mapper)
    {
        _context = context;
        _mapper = mapper;
    }

    /// <summary>
    /// Open to unauthenticated callers, so the agent id in the route is the only check: an unknown
    /// id yields 404.
    /// </summary>
    [AllowAnonymous]
    [HttpPost("{agentId}/checkMobile")]
    public async Task<IActionResult> CheckMobileUpdate(Guid agentId,[FromBody] CheckUpdateV2Dto checkUpdateDto)
    {
        var result = await _context.Agents.Include(x=>x.Device).FirstOrDefaultAsync(x=>x.Id == agentId);

        if (result is Agent agent)
        {
            // A missing or unparseable body is answered with 404, not 400, and only after the
            // agent lookup succeeded.
            if (checkUpdateDto == null)
                return NotFound();

            UpdateCheckResponseForClientDto updateCheckResponse = new()
            {
                IsLicenseValid = true
            };

            // A null result from the updater is reported as database version 0 rather than as an
            // error.
            var serverMobileVersion = await new ValvarelUpdater().CheckUpdateForMobile(_context,agentId,checkUpdateDto);

            if (serverMobileVersion != null)
            {
                updateCheckResponse.DatabaseVersion = serverMobileVersion.DatabaseVersion;
            }
            else
            {
                updateCheckResponse.DatabaseVersion = 0;
            }
            return Ok(updateCheckResponse);
        }
        else
        {
            return NotFound();
        }
    }

    /// <summary>
    /// A GET with a [FromBody] parameter depends on the client sending a request body; the POST
    /// variant below carries the same logic for clients that cannot.
    /// </summary>
    [Authorize(Policy = "Agent")]
    [HttpGet("{agentId}/check")]
    public async Task<IActionResult> CheckUpdate(Guid agentId, [FromBody] CheckUpdateV2Dto checkUpdateDto)
    {
        var result = await _context.Agents.Include(x => x.Device).FirstOrDefaultAsync(x => x.Id == agentId);

        if (result is Agent agent)
        {
            var updateCheckResponse = await new ValvarelUpdater().CheckUpdate(_context,agent.Id, checkUpdateDto);

            // A null from the updater becomes 400, unlike the mobile endpoint which returns
            // version 0.
            if (updateCheckResponse == null)
                return BadRequest();

            return Ok(updateCheckResponse);
        }
        else
        {
            return NotFound();
        }
    }

    [Authorize(Policy = "Agent")]
    [HttpPost("{agentId}/check")]
    public async Task<IActionResult> CheckUpdatePost(Guid agentId, [FromBody] CheckUpdateV2Dto checkUpdateDto)
    {
        var result = await _context.Agents.Include(x => x.Device).FirstOrDefaultAsync(x => x.Id == agentId);

        if (result is Agent agent)
        {
            var updateCheckResponse = await new ValvarelUpdater().CheckUpdate(_context,agent.Id, checkUpdateDto);

            if (updateCheckResponse == null)
                return BadRequest();

            return Ok(updateCheckResponse);
        }
        else
        {
            return NotFound();
        }
    }
}
