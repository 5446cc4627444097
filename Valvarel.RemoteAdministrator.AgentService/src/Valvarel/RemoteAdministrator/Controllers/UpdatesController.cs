/*
 * Serves update checks and update files to agents over HTTP. Each agent action loads the agent and
 * its Device by the route id, then either hands the check to ValvarelUpdater or finds an Updates,
 * ResetDatabases or Attachments row. In the second case it streams the matching file from the
 * directory returned by ValvarelWebHost.UpdatePath(). Files on disk are named by attachment id, so
 * the database row decides which file is sent. A zero-length file found on disk is deleted, and
 * the request ends without a file.
 */
using Valvarel.RemoteAdministrator.AgentService.Diagnostics;
using Valvarel.RemoteAdministrator.AgentService.Extensions;
using Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;
using Valvarel.RemoteAdministrator.AgentService.Updater;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Diagnostics;
using Valvarel.RemoteAdministrator.Extensions;

namespace Valvarel.RemoteAdministrator.Controllers;

/// <summary>
/// Every action needs an authenticated caller unless it overrides this with AllowAnonymous, and
/// ApiExplorerSettings keeps the controller out of generated API descriptions.
/// </summary>
[Authorize]
[Route("api/[controller]")]
[ApiExplorerSettings(IgnoreApi = true)]
public class UpdatesController(ValvarelDbContext context, AutoMapper.IMapper mapper) : Controller
{
    /// <summary>
    /// Shared by all actions and passed into ValvarelUpdater, so update checks query through the
    /// same context as the lookups here.
    /// </summary>
    private readonly ValvarelDbContext _context = context;
    private readonly AutoMapper.IMapper _mapper = mapper;

    /// <summary>
    /// Open to anonymous callers; the agent id in the route is the only identification checked.
    /// </summary>
    [AllowAnonymous]
    [HttpPost("{agentId}/checkMobile")]
    public async Task<IActionResult> CheckMobileUpdate(Guid agentId,
        [FromBody] CheckUpdateDto checkUpdateDto)
    {
        var agent = await _context.Agents
            .Include(x => x.Device)
            .FirstOrDefaultAsync(x => x.Id == agentId);

        // A missing agent and a missing body both give 404, so the caller cannot tell the two
        // apart.
        if (agent == null || checkUpdateDto == null)
            return NotFound();

        // IsLicenseValid is always true in this response; only DatabaseVersion depends on the
        // update check.
        var updateCheckResponse = new UpdateCheckResponseForClientDto
        {
            IsLicenseValid = true
        };

        var checkUpdateV2 = new CheckUpdateV2Dto(checkUpdateDto);
        var check = await new ValvarelUpdater().CheckUpdateForMobile(_context, agentId, checkUpdateV2);
        // When the updater returns null, the response is IsLicenseValid true with DatabaseVersion
        // 0.
        if (check != null) updateCheckResponse.DatabaseVersion = check.DatabaseVersion;
        else updateCheckResponse.DatabaseVersion = 0;

        return Ok(updateCheckResponse);
    }

    /// <summary>
    /// Requires the "Agent" policy and reads the request body even though the verb is GET; the POST
    /// action below runs the same logic.
    /// </summary>
    [Authorize(Policy = "Agent")]
    [HttpGet("{agentId}/check")]
    public async Task<IActionResult> CheckUpdate(Guid agentId, [FromBody] CheckUpdateDto checkUpdateDto)
    {
        var agent = await _context.Agents
            .Include(x => x.Device)
            .FirstOrDefaultAsync(x => x.Id == agentId);
        if (agent == null)
            return NotFound();

        // The request body is wrapped in the V2 shape that ValvarelUpdater.CheckUpdate takes.
        var checkUpdateV2 = new CheckUpdateV2Dto(checkUpdateDto);
        var check = await new ValvarelUpdater().CheckUpdate(_context, agent.Id, checkUpdateV2);
        // A found agent with no check result gives 400, not 404, which is kept for an unknown
        // agent.
        if (check == null)
            return BadRequest();

        return Ok(check);
    }

    /// <summary>
    /// Same flow as the GET check action, exposed over POST with the same policy and body.
    /// </summary>
    [Authorize(Policy = "Agent")]
    [HttpPost("{agentId}/check")]
    public async Task<IActionResult> CheckUpdatePost(Guid agentId, [FromBody] CheckUpdateDto checkUpdateDto)
    {
        var agent = await _context.Agents
            .Include(x => x.Device)
            .FirstOrDefaultAsync(x => x.Id == agentId);
        if (agent == null)
            return NotFound();

        var checkUpdateV2 = new CheckUpdateV2Dto(checkUpdateDto);
        var check = await new ValvarelUpdater().CheckUpdate(_context, agent.Id, checkUpdateV2);
        if (check == null)
            return BadRequest();

        return Ok(check);
    }

    [DisableRequestSizeLimit]
    [AllowAnonymous]
    [HttpGet("{agentId}/{version}/download")]
    public async Task<IActionResult> DownloadMobileUpdate(Guid agentId, long version)
    {
        var agent = await _context.Agents
            .Include(x => x.Device)
            .FirstOrDefaultAsync(x => x.Id == agentId);

        if (agent == null)
            return null;

        // Maps the device's platform type and version to one operating-system flag; the update row
        // matches only when that bit is set in its OperatingSystem mask.
        var operatingSystemFlag = PlatformInfo
            .GetOperatingSystem(agent.Device.PlatformType, agent.Device.PlatformVersion).GetValvarelOperatingSystemFlag();

        // Matches only System updates and checks OS, channel and agent type. Unlike
        // DownloadUpdate, it checks neither architecture nor language.
        var allowedUpdate = await _context.Updates
            .FirstOrDefaultAsync(x =>
                x.UpdateType == UpdateType.System &&
                x.Version == version &&
                x.OperatingSystem.HasFlag(operatingSystemFlag) &&
                x.Channel == ValvarelWebHost.UpdateChannelType() &&
                x.AgentType.HasFlag(agent.Type.GetAppTypeFlag()));

        if (allowedUpdate == null)
            return null;

        // The file on disk is named by the update's attachment id, not by its download FileName.
        string filePath = Path.Combine(ValvarelWebHost.UpdatePath(), allowedUpdate.AttachmentId?.ToString() ?? string.Empty);
        if (System.IO.File.Exists(filePath))
        {
            long fileSize = new FileInfo(filePath).Length;
            // A zero-length file counts as broken, so it is removed before it can be served and no
            // file is returned.
            if (fileSize <= 0)
            {
                System.IO.File.Delete(filePath);
                return null;
            }
        }

        var contentType = "application/octet-stream";

        // FileShare.Read lets concurrent requests read the same file. The File result takes over
        // the stream and disposes it after writing the response.
        var memory = new FileStream(filePath, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read);
        return File(memory, contentType, allowedUpdate.FileName);
    }

    [DisableRequestSizeLimit]
    [AllowAnonymous]
    [HttpGet("{agentId}/{updateType}/{version}/download")]
    public async Task<IActionResult> DownloadUpdate(Guid agentId, UpdateType updateType, long version)
    {
        var agent = await _context.Agents
            .Include(x => x.Device)
            .FirstOrDefaultAsync(x => x.Id == agentId);

        if (agent == null)
            return null;

        // All flags are matched with HasFlag against the row's masks. For example, a row whose
        // Architecture mask holds two architectures matches agents of either one.
        var operatingSystemFlag = PlatformInfo
            .GetOperatingSystem(agent.Device.PlatformType, agent.Device.PlatformVersion).GetValvarelOperatingSystemFlag();

        var architectureFlag = agent.Device.Architecture.GetArchitectureFlag();
        var appTypeFlag = agent.Type.GetAppTypeFlag();

        // The update type comes from the route here, so any UpdateType can be fetched, unlike the
        // System-only mobile download.
        var allowedUpdate = await _context.Updates
            .FirstOrDefaultAsync(x => x.UpdateType == updateType &&
                                      x.Version == version &&
                                      x.OperatingSystem.HasFlag(operatingSystemFlag) &&
                                      x.Channel == ValvarelWebHost.UpdateChannelType() &&
                                      x.Architecture.HasFlag(architectureFlag) &&
                                      x.AgentType.HasFlag(appTypeFlag) &&
                                      x.Language.HasFlag(agent.Device.Language));

        if (allowedUpdate == null)
            return null;

        string filePath = Path.Combine(ValvarelWebHost.UpdatePath(), allowedUpdate.AttachmentId?.ToString() ?? string.Empty);
        if (System.IO.File.Exists(filePath))
        {
            long fileSize = new FileInfo(filePath).Length;
            if (fileSize <= 0)
            {
                System.IO.File.Delete(filePath);
                return null;
            }
        }

        var memory = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The client sees the stored FileName with ".7z" added, while the path on disk stays the
        // attachment id.
        return new FileStreamResult(memory, "application/octet-stream")
        {
            FileDownloadName = allowedUpdate.FileName + ".7z"
        };
    }

    [DisableRequestSizeLimit]
    [AllowAnonymous]
    [HttpGet("{agentId}/{attachmentId}/downloadFullDatabase")]
    public async Task<IActionResult> DownloadFullDatabase(Guid agentId, Guid attachmentId)
    {
        var agent = await _context.Agents
            .Include(x => x.Device)
            .FirstOrDefaultAsync(x => x.Id == agentId);
        if (agent == null)
            return null;

        // Only the attachment id is matched; the agent has to exist but is not linked to the
        // reset-database row.
        var resetDatabase = await _context.ResetDatabases
            .FirstOrDefaultAsync(x =>
                x.AttachmentId == attachmentId);

        if (resetDatabase == null)
            return null;

        // Uses the route's attachmentId directly as the file name in the update directory.
        string filePath = Path.Combine(ValvarelWebHost.UpdatePath(), attachmentId.ToString());
        if (System.IO.File.Exists(filePath))
        {
            long fileSize = new FileInfo(filePath).Length;
            if (fileSize <= 0)
            {
                System.IO.File.Delete(filePath);
                return null;
            }
        }

        var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Every full-database download gets the same fixed file name.
        return new FileStreamResult(fileStream, "application/octet-stream")
        {
            FileDownloadName = "ValvarelUpdate.7z"
        };
    }

    /// <summary>
    /// No agent is involved; any attachment can be fetched by its id alone.
    /// </summary>
    [AllowAnonymous]
    [HttpGet("{attachmentId}/download")]
    public async Task<IActionResult> DownloadAttachment(Guid attachmentId)
    {
        var attachment = await _context.Attachments
            .Where(x => x.Id == attachmentId)
            .FirstOrDefaultAsync();
        if (attachment == null)
            return null;

        // Attachment files share the update directory and are named by their id, the same scheme
        // the update and database downloads use.
        string filePath = Path.Combine(ValvarelWebHost.UpdatePath(), attachment.Id.ToString());
        if (System.IO.File.Exists(filePath))
        {
            long fileSize = new FileInfo(filePath).Length;
            if (fileSize <= 0)
            {
                System.IO.File.Delete(filePath);
                return null;
            }
        }

        var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return new FileStreamResult(fileStream, "application/octet-stream")
        {
            FileDownloadName = attachment.FileName + ".7z"
        };
    }
}
