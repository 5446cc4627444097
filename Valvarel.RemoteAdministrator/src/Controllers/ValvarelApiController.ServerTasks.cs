/*
 * Exposes API-key endpoints for submitting agent tasks, listing and reading server tasks, and
 * downloading a report file produced by a server task. Every action first checks whether the
 * caller's IP is blocked and then creates an audit log, which most exits complete with an error or
 * information entry. Task submission validates the request by task type and resolves target agents
 * from a device, an agent, a device list, a group or selected groups. Each resolved set goes to
 * TaskHelper.InsertTaskInternal together with the user id of the API key's creator. Listing pages
 * through DataTableQuery and maps rows to DTOs with AutoMapper.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using static Valvarel.RemoteAdministrator.Models.DataContracts.ValvarelApiDto;
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Controllers
{
    using ExceptionHandler = weltaRel.ExceptionHandler.ExceptionHandler;

    public partial class ValvarelApiController : Controller
    {
        #region ServerTasks API
        /// <summary>
        /// Create Client Task
        /// </summary>
        [HttpPost("clientTasks/submit")]
        public async Task<IActionResult> CreateServerTask([FromBody] ApiClientTaskSubmissionDto taskSubmissionDto)
        {
            // The block check runs before the audit log exists, so a forbidden call writes no
            // audit entry here.
            if (await CheckIpIsBlockedAsync())
            {
                return Forbid();
            }

            var auditLog = CreateAuditLog();
            // The key's CreatedByUserId becomes the user every inserted task is attributed to;
            // Guid.Empty is treated as an unknown key, and that rejection returns without an audit
            // entry.
            var apiKey = await GetApiKeyDto();
            var userIdOfApiKeyCreator = apiKey.CreatedByUserId;
            if (userIdOfApiKeyCreator == Guid.Empty)
            {
                return BadRequest(new ApiResponse<string>("API Key not found."));
            }

            if (taskSubmissionDto == null)
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest(new ApiResponse<string>("Given informations are not valid."));
            }

            // Range check relies on the enum's numeric order: Undefined is rejected, and so is any
            // value ordered after InstallEndpoint, including undeclared numbers sent by the
            // client.
            if (taskSubmissionDto.Type == AgentTaskType.Undefined || taskSubmissionDto.Type > AgentTaskType.InstallEndpoint)
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest(new ApiResponse<string>("Bad task type."));
            }

            if (taskSubmissionDto.Type == AgentTaskType.CustomScan)
            {
                // Rejects a null path list or a list holding exactly one empty string, e.g. [""].
                // A list with zero entries, or with several entries where one is empty, passes
                // this check.
                if (taskSubmissionDto.Parameters.Filepaths == null || (taskSubmissionDto.Parameters.Filepaths != null && taskSubmissionDto.Parameters.Filepaths.Count == 1 && taskSubmissionDto.Parameters.Filepaths[0] == string.Empty))
                {
                    await AuditLogError(auditLog, apiKey.Key);
                    return BadRequest(new ApiResponse<string>("The file or folder path to be scanned must be entered."));
                }
            }

            // For turn-off, uninstall and restart, an agent must exist matching either AgentId or
            // DeviceId. One of the two pointing at an existing record is enough to pass, even if
            // the other is unset.
            if (taskSubmissionDto.Type == AgentTaskType.TurnOffAgent ||
                taskSubmissionDto.Type == AgentTaskType.Uninstallation ||
                taskSubmissionDto.Type == AgentTaskType.RestartComputer)
            {
                var agent = await _context.Agents.Include(x => x.Device)
                    .FirstOrDefaultAsync(x => x.Id == taskSubmissionDto.AgentId || x.DeviceId == taskSubmissionDto.DeviceId);
                if (agent == null)
                {
                    await AuditLogError(auditLog, apiKey.Key);
                    return BadRequest(new ApiResponse<string>("Agent not found."));
                }
            }

            // Quarantine restore targets one explicit agent. It needs a QuarantineId that matches
            // a FileScanLogEntries row and an AgentId whose agent has a loaded Device. DeviceId,
            // SelectedDevices and GroupId are not consulted in this branch.
            if (taskSubmissionDto.Type == AgentTaskType.QuarantineRestoreFile)
            {
                if (taskSubmissionDto.QuarantineId == null || taskSubmissionDto.QuarantineId == Guid.Empty)
                {
                    await AuditLogError(auditLog, apiKey.Key);
                    return BadRequest(new ApiResponse<string>("QuarantineId not defined."));
                }

                var quarantineFile = await _context.FileScanLogEntries.FirstOrDefaultAsync(x => x.Id == taskSubmissionDto.QuarantineId.Value);

                if (quarantineFile == null)
                {
                    await AuditLogError(auditLog, apiKey.Key);
                    return BadRequest(new ApiResponse<string>("Quarantine not found."));
                }

                if (taskSubmissionDto.AgentId == null || taskSubmissionDto.AgentId == Guid.Empty)
                {
                    await AuditLogError(auditLog, apiKey.Key);
                    return BadRequest(new ApiResponse<string>("Agent not found."));
                }

                var agent = await _context.Agents.Include(x => x.Device)
                    .FirstOrDefaultAsync(x => x.Id == taskSubmissionDto.AgentId.Value);

                if (agent?.Device == null)
                {
                    await AuditLogError(auditLog, apiKey.Key);
                    return BadRequest(new ApiResponse<string>("Agent device not found."));
                }

                // Collection expression builds the one-element target array InsertTaskInternal
                // expects.
                Guid[] selectedAgents = [agent.Id];

                await TaskHelper.InsertTaskInternal(_context, Request, taskSubmissionDto, selectedAgents, userIdOfApiKeyCreator);
            }
            else
            {
                // Only the first target source that is present is used, in the order DeviceId,
                // AgentId, SelectedDevices, GroupId. For example, with both DeviceId and AgentId
                // set, the device's agents are targeted and AgentId is ignored. If none is set,
                // nothing is inserted here, but SelectedGroups below can still insert.
                if (taskSubmissionDto.DeviceId != null && taskSubmissionDto.DeviceId != Guid.Empty)
                {
                    var device = await _context.Devices.Include(x => x.Agents).FirstOrDefaultAsync(x => x.Id == taskSubmissionDto.DeviceId.Value);

                    if (device == null)
                    {
                        await AuditLogError(auditLog, apiKey.Key);
                        return BadRequest(new ApiResponse<string>($"{taskSubmissionDto.DeviceId.Value} device not found."));
                    }

                    // Target ids come from the device's Agents collection, loaded by the Include
                    // above.
                    var agents = device.Agents.Select(x => x.Id).ToArray();

                    if (agents.Length == 0)
                    {
                        await AuditLogError(auditLog, apiKey.Key);
                        return BadRequest(new ApiResponse<string>($"Agents not found for the {device.Id} device."));
                    }

                    // Scans and updates need agent version 550 or higher. Each agent is reloaded,
                    // and its version is 0 unless AntivirusEngineVersion is set. One agent below
                    // 550 rejects the whole request before anything is inserted; an agent that is
                    // not found on reload is skipped.
                    if (taskSubmissionDto.Type == AgentTaskType.CustomScan ||
                        taskSubmissionDto.Type == AgentTaskType.Update ||
                        taskSubmissionDto.Type == AgentTaskType.FullScan)
                    {
                        foreach (var agentId in agents)
                        {
                            var agent = await _context.Agents.FirstOrDefaultAsync(x => x.Id == agentId);
                            if (agent != null)
                            {
                                var agentVersion = 0;

                                if (agent.AntivirusEngineVersion != null)
                                {
                                    agentVersion = DevicesModelHelper.GetAgentVersion(agent);
                                }

                                if (agentVersion < 550)
                                {
                                    await AuditLogError(auditLog, apiKey.Key);
                                    return BadRequest(new ApiResponse<string>($"Unsupported task for {device.Id} device."));
                                }
                            }
                        }
                    }

                    // All of the device's agents go into one insert call.
                    await TaskHelper.InsertTaskInternal(_context, Request, taskSubmissionDto, agents, userIdOfApiKeyCreator);
                }
                else if (taskSubmissionDto.AgentId != null && taskSubmissionDto.AgentId != Guid.Empty)
                {
                    var agent = await _context.Agents.Include(x => x.Device).FirstOrDefaultAsync(x => x.Id == taskSubmissionDto.AgentId.Value);

                    // An agent whose Device did not load is reported as not found, just like a
                    // missing agent.
                    if (agent?.Device == null)
                    {
                        await AuditLogError(auditLog, apiKey.Key);
                        return BadRequest(new ApiResponse<string>("Agent not found."));
                    }

                    if (taskSubmissionDto.Type == AgentTaskType.CustomScan ||
                        taskSubmissionDto.Type == AgentTaskType.Update ||
                        taskSubmissionDto.Type == AgentTaskType.FullScan)
                    {
                        // Same version gate as the device path, applied to the single agent; a
                        // null engine version yields 0 and is rejected.
                        var selectedAgent = await _context.Agents.FirstOrDefaultAsync(x => x.Id == agent.Id);
                        if (selectedAgent != null)
                        {
                            var agentVersion = 0;

                            if (selectedAgent.AntivirusEngineVersion != null)
                            {
                                agentVersion = DevicesModelHelper.GetAgentVersion(selectedAgent);
                            }

                            if (agentVersion < 550)
                            {
                                await AuditLogError(auditLog, apiKey.Key);
                                return BadRequest(new ApiResponse<string>($"Unsupported task for {agent.Id} agent."));
                            }
                        }
                    }

                    Guid[] selectedAgents = [agent.Id];

                    await TaskHelper.InsertTaskInternal(_context, Request, taskSubmissionDto, selectedAgents, userIdOfApiKeyCreator);
                }
                else if (taskSubmissionDto.SelectedDevices.Count() > 0)
                {
                    var agentIds = new List<Guid>();
                    foreach (var selectedDevice in taskSubmissionDto.SelectedDevices)
                    {
                        var device = await _context.Devices.Include(x => x.Agents).FirstOrDefaultAsync(x => x.Id == selectedDevice);

                        if (device == null)
                        {
                            await AuditLogError(auditLog, apiKey.Key);
                            return BadRequest(new ApiResponse<string>($"{selectedDevice} device not found."));
                        }

                        var agents = device.Agents.Select(x => x.Id).ToArray();

                        if (agents.Length == 0)
                        {
                            await AuditLogError(auditLog, apiKey.Key);
                            return BadRequest(new ApiResponse<string>($"Agents not found for the {selectedDevice} device."));
                        }

                        if (taskSubmissionDto.Type == AgentTaskType.CustomScan ||
                            taskSubmissionDto.Type == AgentTaskType.Update ||
                            taskSubmissionDto.Type == AgentTaskType.FullScan)
                        {
                            foreach (var agentId in agents)
                            {
                                var selectedAgent = await _context.Agents.FirstOrDefaultAsync(x => x.Id == agentId);
                                if (selectedAgent != null)
                                {
                                    var agentVersion = 0;

                                    if (selectedAgent.AntivirusEngineVersion != null)
                                    {
                                        agentVersion = DevicesModelHelper.GetAgentVersion(selectedAgent);
                                    }

                                    if (agentVersion < 550)
                                    {
                                        await AuditLogError(auditLog, apiKey.Key);
                                        return BadRequest(new ApiResponse<string>($"Unsupported task for {selectedDevice} device."));
                                    }
                                }
                            }
                        }

                        // Agent ids from all listed devices are collected into one array for a
                        // single insert.
                        agentIds.AddRange(agents);
                    }
                    await TaskHelper.InsertTaskInternal(_context, Request, taskSubmissionDto, agentIds.ToArray(), userIdOfApiKeyCreator);
                }
                else if (taskSubmissionDto.GroupId != null && taskSubmissionDto.GroupId != Guid.Empty)
                {
                    // The group path applies no version gate; any agents returned by
                    // GetAgentIdFromGroups are targeted.
                    var agentIds = await GetAgentIdFromGroups(taskSubmissionDto.GroupId);

                    if (agentIds.Length == 0)
                    {
                        await AuditLogError(auditLog, apiKey.Key);
                        return BadRequest(new ApiResponse<string>("Agents not found for the group."));
                    }

                    await TaskHelper.InsertTaskInternal(_context, Request, taskSubmissionDto, agentIds, userIdOfApiKeyCreator);
                }
            }

            // Selected groups are processed after, and independently of, the branch above. A
            // request with DeviceId and SelectedGroups therefore makes two inserts: one for the
            // device's agents and one for the groups' agents.
            if (taskSubmissionDto.SelectedGroups.Count > 0)
            {
                var agentIds = new List<Guid>();
                foreach (var groupId in taskSubmissionDto.SelectedGroups)
                {
                    var agents = await GetAgentIdFromGroups(groupId);

                    if (agents.Length != 0)
                    {
                        agentIds.AddRange(agents);
                    }
                }

                // Groups with no agents are skipped; an error is returned only when every selected
                // group yields none. Such an error comes after any insert already made above.
                if (agentIds.Count == 0)
                {
                    await AuditLogError(auditLog, apiKey.Key);
                    return BadRequest(new ApiResponse<string>("Agents not found for the selected groups."));
                }

                await TaskHelper.InsertTaskInternal(_context, Request, taskSubmissionDto, agentIds.ToArray(), userIdOfApiKeyCreator);
            }

            // One success entry is logged whether zero, one or two inserts were made.
            await AuditLogInformation(auditLog, apiKey.Key, "POST", "ClientTask");
            return Ok(new ApiResponse<string>("Created a client task successfully."));
        }

        /// <summary>
        /// Get Server Tasks
        /// </summary>
        [HttpGet("serverTasks")]
        public async Task<IActionResult> GetServerTasks([FromQuery] string filter, [FromQuery] int skip = 0, [FromQuery] int limit = 100, [FromQuery] ServerTaskType taskType = ServerTaskType.Undefined, [FromQuery] ServerTaskStatus status = ServerTaskStatus.Undefined)
        {
            if (await CheckIpIsBlockedAsync())
            {
                return Forbid();
            }

            var auditLog = CreateAuditLog();
            // Unlike task submission, this uses the key string directly and does not check the
            // key's creator.
            var apiKey = GetApiKey();

            // CheckLimitAndSkip validates the paging values and supplies the message returned on
            // rejection.
            if (!CheckLimitAndSkip(skip, limit, out string message))
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>(message));
            }
            // Filters are composed on the IQueryable, so they run in the database; Undefined for
            // either parameter means no filter on that column.
            var model = _context.ServerTasks.AsQueryable();

            if (taskType != ServerTaskType.Undefined)
            {
                model = model.Where(x => x.Type == taskType);
            }

            if (status != ServerTaskStatus.Undefined)
            {
                model = model.Where(x => x.Status == status);
            }

            // The controller itself is passed in with the filtered query, an identity projection
            // and the paging values. The result supplies the paged rows and the total and filtered
            // counts.
            var dataTableQueryResult = await DataTableQuery.ExecuteApiAsync<ServerTask, ServerTask>(this, model, x => x, skip, limit);

            // ProjectTo runs over the already fetched page, made queryable again in memory, not
            // against the database.
            var serverTasksDto = _mapper.ProjectTo<ApiServerTask>(dataTableQueryResult.PagedRows.AsQueryable()).AsQueryable();

            long? totalCount = dataTableQueryResult.TotalRowCount;

            // Eğer filtre varsa
            if (!string.IsNullOrEmpty(Request.Query["filter"].ToString()))
            {
                // The raw query string is read, not the bound filter parameter. Any non-empty
                // filter value makes the response report the filtered count instead of the overall
                // total.
                totalCount = dataTableQueryResult.FilteredRowCount;
            }

            await AuditLogInformation(auditLog, apiKey, "GET", "ServerTasks");

            // The second value is skip + limit, e.g. 200 for skip 100 and limit 100.
            return Ok(new ApiGeneralReturn(totalCount, skip + limit, serverTasksDto));
        }

        /// <summary>
        /// Get Server Task
        /// </summary>
        [HttpGet("serverTasks/{serverTaskId}")]
        public async Task<IActionResult> GetServerTasks(Guid serverTaskId)
        {
            if (await CheckIpIsBlockedAsync())
            {
                return Forbid();
            }

            var auditLog = CreateAuditLog();
            var apiKey = GetApiKey();

            // Loaded by primary key match; an unknown id yields 404, while the list endpoint
            // yields 400 for bad input.
            var serverTask = await _context.ServerTasks.FirstOrDefaultAsync(x => x.Id == serverTaskId);

            if (serverTask == null)
            {
                await AuditLogError(auditLog, apiKey);
                return NotFound(new ApiResponse<string>("No server task found."));
            }

            // Map works on the single loaded entity, unlike the projection used by the list
            // endpoint.
            var serverTaskDto = _mapper.Map<ApiServerTask>(serverTask);

            await AuditLogInformation(auditLog, apiKey, "GET", "ServerTasks");

            return Ok(new ApiResponse<ApiServerTask>(serverTaskDto));
        }

        /// <summary>
        /// Download Export
        /// </summary>
        [HttpGet("serverTasks/{serverTaskId}/downloadReport")]
        public async Task<IActionResult> DownloadExport(Guid serverTaskId)
        {
            if (await CheckIpIsBlockedAsync())
            {
                return Forbid();
            }

            var auditLog = CreateAuditLog();
            var apiKey = GetApiKey();

            // Any exception below is turned into a 400 response carrying a Turkish message from
            // ExceptionHandler, after an error audit entry.
            try
            {
                var serverTask = await _context.ServerTasks.FirstOrDefaultAsync(x => x.Id == serverTaskId);
                if (serverTask == null)
                {
                    await AuditLogError(auditLog, apiKey);
                    return NotFound(new ApiResponse<string>("Given Id is not match any of Reports Ids."));
                }

                // Only Report server tasks have a downloadable file; other types are rejected with
                // 400.
                if (serverTask.Type != ServerTaskType.Report)
                {
                    await AuditLogError(auditLog, apiKey);
                    return BadRequest(new ApiResponse<string>("The type of server task is not an Report."));
                }

                // The task's Name is used as the file name under the reports folder and again as
                // the download name.
                var filePath = Path.Combine(ValvarelWebHost.GetReportsPathUnderAppData(), serverTask.Name);

                // A missing file returns 400, not 404, so callers can tell it apart from an
                // unknown task id.
                if (!System.IO.File.Exists(filePath))
                {
                    await AuditLogError(auditLog, apiKey);
                    return BadRequest(new ApiResponse<string>("The file has been damaged or deleted."));
                }

                // Get /Content-Type/
                var provider = new FileExtensionContentTypeProvider();

                string contentType;

                // Content type is guessed from the file extension in Name; an unknown extension
                // falls back to application/octet-stream.
                if (provider.TryGetContentType(serverTask.Name, out string? detectedContentType))
                    contentType = detectedContentType;
                else
                    contentType = "application/octet-stream";

                HttpContext.Response.ContentType = contentType;
                // Exposing Content-Disposition lets cross-origin browser scripts read the download
                // file name under CORS.
                HttpContext.Response.Headers.Add("Access-Control-Expose-Headers", "Content-Disposition");

                // FileShare.Read lets other readers open the file while it streams;
                // FileStreamResult disposes the stream after the response is written.
                var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

                var result = new FileStreamResult(fileStream, contentType)
                {
                    FileDownloadName = serverTask.Name
                };

                // Success is audited before the file content is actually sent to the client.
                await AuditLogInformation(auditLog, apiKey, "GET", "ServerTasks");
                return result;
            }
            catch (Exception ex)
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>(ExceptionHandler.GetExceptionMessage(ex, weltaRel.ExceptionHandler.Models.Language.Turkish)));
            }
        }
        #endregion
    }
}
