/*
 * Agent-facing endpoints that take scan reports (file threats, URL filter hits, whitelist changes)
 * and hand out queued subtasks, all staged on the shared _context. Each endpoint first looks up
 * the agent by id and stops with NotFound or BadRequest when it is missing. File and URL reports
 * get each entry's threat from AddOrGetThreat, add rows, flush every 500 new rows and save once
 * more at the end. File-hash threats can also be written to Redis under a version one above the
 * last stored version. Task listing prefers the Redis copy of an agent's subtasks, falls back to
 * the database, and first marks custom scan subtasks unsupported for agents at or below a minimum
 * version.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.AgentService.Data;
using Valvarel.RemoteAdministrator.AgentService.Helpers;
using Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.AgentService.Controllers
{
    public partial class AgentsController : Controller
    {
        /// <summary>
        /// Report threat logs from agent
        /// </summary>
        [Authorize(Policy = "Agent")]
        [HttpPost("{agentId}/logs/scan")]
        public async Task<IActionResult> PostMalwareOnDemand(Guid agentId, [FromBody] FileScanLogBundleDto value)
        {
            var agent = await _context.Agents.FirstOrDefaultAsync(x => x.Id == agentId);

            if (agent == null)
                return NotFound();

            if (value == null || !value.Validate())
                return UnprocessableEntity();
            // A bundle whose Id already has a scan log is treated as a continuation, so the scan
            // log's dates and counts are set only by the first bundle carrying that Id.
            ScanLog scanLog = await _context.ScanLogs.FirstOrDefaultAsync(x => x.Id == value.Id);

            if (scanLog == null)
            {
                // InfectedObjectsCount is this bundle's entry count, and the new log is only
                // tracked here; it reaches the database with the first flush or the final save.
                await _context.ScanLogs.AddAsync(new ScanLog
                {
                    Id = value.Id,
                    AgentId = agentId,
                    StartDate = ChangeDateTimeToUtc(value.StartTime),
                    EndDate = ChangeDateTimeToUtc(value.EndTime),
                    ScanType = value.ScanType,
                    ScannedObjectsCount = value.TotalItems,
                    InfectedObjectsCount = value.Entries.Count,
                    TaskName = string.Empty
                });
            }

            // Counts rows added since the last flush. For example, 1200 new entries are saved at
            // 500, at 1000, and the remaining 200 by the save after the loop.
            int step = 0;
            // Read once before the loop, so every entry pushed to Redis in this request gets
            // version lastVersion + 1.
            int lastVersion = RedisHelper.GetThreatsLastVersion();
            foreach (var entry in value.Entries)
            {
                // An unparsable fingerprint ends the request with 422 partway through. Rows
                // already flushed by an earlier 500 batch stay stored; rows added since the last
                // flush are not saved by this request.
                var fingerprint = HashString.TryParseMD5(entry.Fingerprint);

                if (fingerprint == null)
                    return UnprocessableEntity();

                DateTime detectedTimeAsUtc = ChangeDateTimeToUtc(entry.DetectedAt);

                // Reuses one threat row per name and type, so many entries can point at the same
                // ThreatId.
                var threat = await AddOrGetThreat(entry.Threat, ThreatType.File);

                // The check queries the database, which does not include entries added but not yet
                // saved. Two identical entries in one bundle are therefore both inserted unless a
                // flush falls between them.
                bool isEntryHaveDuplicate = await _context.FileScanLogEntries.AnyAsync(x => x.ThreatId == threat.Id
                 && x.AgentId == agent.Id && x.ScanLogId == value.Id && x.Location == entry.Location);

                if (!isEntryHaveDuplicate)
                {
                    // A detection time that converts to DateTime.MinValue is treated as missing
                    // and replaced with the current UTC time.
                    FileScanLogEntry threatLogEntry = new FileScanLogEntry
                    {
                        Id = Guid.NewGuid(),
                        AgentId = agent.Id,
                        ThreatId = threat.Id,
                        ScanLogId = value.Id,
                        Location = entry.Location,
                        CreationTime = DateTime.UtcNow,
                        DetectedAt = detectedTimeAsUtc == DateTime.MinValue ? DateTime.UtcNow : detectedTimeAsUtc,
                        Fingerprint = fingerprint.Value,
                        UniqueId = entry.Id,
                        Size = entry.Size,
                        Action = entry.Action,
                        Category = entry.Category
                    };
                    await _context.FileScanLogEntries.AddAsync(threatLogEntry);

                    step++;
                    if (step == 500)
                    {
                        await _context.SaveChangesAsync();
                        step = 0;
                    }

                    // Redis is written only when it is enabled and the agent asks for it, and only
                    // for file-hash signatures. The key is the fingerprint's string form, so a
                    // repeated hash overwrites the earlier name and version.
                    if (ValvarelWebHost.IsRedisInUse() && value.IsEntriesSaveToRedis)
                    {
                        if (entry.SignatureType == SignatureType.FileHash)
                        {
                            ThreatsForRedisDto threatsForRedisDto = new ThreatsForRedisDto()
                            {
                                Name = threat.Name,
                                Version = lastVersion + 1,

                            };
                            RedisHelper.SetThreatsToRedis(threatLogEntry.Fingerprint.ToString(), threatsForRedisDto);
                        }
                    }
                }
            }

            // Saves the rows left after the last full batch, including the new scan log when fewer
            // than 500 rows were added.
            await _context.SaveChangesAsync();

            // The version change runs only when Redis is in use and both request flags are set,
            // and it receives the version read before the loop.
            if (ValvarelWebHost.IsRedisInUse() && value.IsEntriesSaveToRedis && value.IsChangeThreatVersion)
            {
                RedisHelper.ChangeThreatVersion(lastVersion);
            }

            // Returns the version read before the loop, not the lastVersion + 1 given to entries
            // written in this call.
            return Ok(lastVersion);
        }

        [Authorize(Policy = "Agent")]
        [HttpGet("{agentId}/{version}/getThreatsFromRedis/{skip}/{limit}")]
        public async Task<IActionResult> GetThreatsFromRedis(Guid agentId, int version, int skip, int limit)
        {
            var agent = await _context.Agents.FirstOrDefaultAsync(x => x.Id == agentId);

            // A missing agent and disabled Redis both give 400, so the caller cannot tell them
            // apart.
            if (agent == null || !ValvarelWebHost.IsRedisInUse())
                return BadRequest();

            // Version, skip and limit are passed through unchecked; paging and version filtering
            // happen inside RedisHelper.
            List<ThreatsForRedisResponse> threats = RedisHelper.GetAllThreatsFromRedis(version, skip, limit);

            return Ok(threats);
        }

        /// <summary>
        /// Report whitelist logs from agent
        /// </summary>
        [Authorize(Policy = "Agent")]
        [HttpPost("{agentId}/logs/whitelist")]
        public async Task<IActionResult> PostLogWhiteList(Guid agentId, [FromBody] WhiteListOnlyEntriesDto value)
        {
            var agent = await _context.Agents.FirstOrDefaultAsync(x => x.Id == agentId);

            if (agent == null)
                return NotFound();

            // A null or empty entry list is rejected with 400 before anything is changed.
            if (value == null || value.Entries == null || !value.Entries.Any())
                return BadRequest();

            foreach (var item in value.Entries)
            {
                // Added entries always become new rows with a server-side Id and keep the agent's
                // own id in ClientId, so re-sending the same item adds another row. A removed
                // entry deletes every row of this agent with that ClientId.
                if (!item.IsRemoved)
                {
                    var whitelistDatum = _mapper.Map<WhiteListDatum>(item);
                    whitelistDatum.ClientId = item.Id;
                    whitelistDatum.Id = Guid.NewGuid();
                    whitelistDatum.AgentId = agentId;

                    await _context.WhiteListData.AddAsync(whitelistDatum);
                }
                else
                {
                    var deleteItems = _context.WhiteListData.Where(x => x.AgentId == agentId && x.ClientId == item.Id);
                    _context.RemoveRange(deleteItems);
                }
            }

            // Adds and removals from the whole request are committed together in one save.
            await _context.SaveChangesAsync();

            return Ok();
        }


        /// <summary>
        /// Report UrlFilter logs from agent
        /// </summary>
        [Authorize(Policy = "Agent")]
        [HttpPost("{agentId}/logs/urls")]
        public async Task<IActionResult> PostUrl(Guid agentId, [FromBody] UrlScanLogBundleDto value)
        {
            var agent = await _context.Agents.FirstOrDefaultAsync(x => x.Id == agentId);

            if (agent == null)
                return NotFound();

            if (value == null || !value.Validate())
                return UnprocessableEntity();

            // Same batching as the file report: a flush every 500 rows and a final save for the
            // rest. Unlike file entries, no duplicate check is made.
            int step = 0;
            foreach (var entry in value.Entries)
            {
                DateTime detectedTimeAsUtc = ChangeDateTimeToUtc(entry.DetectedAt);

                var threat = await AddOrGetThreat(entry.Threat, ThreatType.Url);

                // Block becomes DenyByUrlFilter and every other action becomes AllowedByUrlFilter;
                // no location or fingerprint is stored for URL entries.
                var threatLogEntry = new UrlScanLogEntry
                {
                    Id = Guid.NewGuid(),
                    AgentId = agent.Id,
                    ThreatId = threat.Id,
                    CreationTime = DateTime.UtcNow,
                    DetectedAt = detectedTimeAsUtc == DateTime.MinValue ? DateTime.UtcNow : detectedTimeAsUtc,
                    Action = entry.Action == ScanAction.Block ? ScanAction.DenyByUrlFilter : ScanAction.AllowedByUrlFilter,
                    Category = entry.Category,
                };

                await _context.UrlScanLogEntries.AddAsync(threatLogEntry);

                step++;
                if (step == 500)
                {
                    await _context.SaveChangesAsync();
                    step = 0;
                }
            }

            await _context.SaveChangesAsync();

            return Ok();
        }

        /// <summary>
        /// Get all tasks assigned to agent.
        /// </summary>
        [Authorize(Policy = "Agent")]
        [HttpGet("{agentId}/tasks")]
        public async Task<IActionResult> GetAllTasks(Guid agentId)
        {
            var agent = await _context.Agents.FirstOrDefaultAsync(x => x.Id == agentId);

            if (agent == null)
                return NotFound();

            List<AgentSubtaskDto> cachedSubTasks = null;

            // Agents without an engine version string skip the version check entirely.
            if (!string.IsNullOrEmpty(agent.AntivirusEngineVersion))
            {
                var AgentVer = DevicesModelHelper.GetAgentVersion(agent);
                // Agents at or below the minimum version for custom scans get their custom scan
                // subtasks marked UnsupportedTask, so those subtasks are no longer in the Queued
                // state and are left out of the list below.
                if (AgentVer <= GeneralVariables.MinAppVersionForCustomScan)
                {
                    bool isFound = false;
                    if (ValvarelWebHost.IsRedisInUse())
                    {
                        // With Redis, the cached list supplies the custom scan subtasks; each is
                        // marked in the database when a row exists and in the cached copy. When
                        // the cache holds no list, nothing is marked.
                        cachedSubTasks = RedisHelper.GetAgentSubTasksWithAgentId(agentId);
                        if (cachedSubTasks != null)
                        {
                            var customScanTasks = cachedSubTasks.Where(x => x.Type == AgentTaskType.CustomScan);
                            foreach (var customScanTask in customScanTasks)
                            {
                                isFound = true;
                                var dbOne = await _context.AgentSubtasks.FirstOrDefaultAsync(x => x.Id == customScanTask.Id);
                                if (dbOne != null)
                                {
                                    dbOne.State = AgentTaskState.UnsupportedTask;
                                }

                                var redisOne = cachedSubTasks.FirstOrDefault(x => x.Id == customScanTask.Id);
                                if (redisOne != null)
                                {
                                    redisOne.State = AgentTaskState.UnsupportedTask;
                                }
                                else
                                {
                                    cachedSubTasks.Add(new AgentSubtaskDto(dbOne));
                                }

                            }

                            // The database is saved and the cache rewritten only if at least one
                            // custom scan subtask was found.
                            if (isFound)
                            {
                                await _context.SaveChangesAsync();
                                RedisHelper.SetAgentSubTaskWithAgentId(agentId, cachedSubTasks, true);
                            }
                        }
                    }
                    else
                    {
                        // Without Redis, every custom scan subtask of this agent in the database
                        // is marked, and the query runs when the loop enumerates it.
                        var CustomScanTasks = _context.AgentSubtasks.Where(x => x.AgentId == agentId && x.Type == AgentTaskType.CustomScan);
                        foreach (var dbOne in CustomScanTasks)
                        {
                            isFound = true;
                            dbOne.State = AgentTaskState.UnsupportedTask;
                        }
                        if (isFound)
                        {
                            await _context.SaveChangesAsync();
                        }
                    }
                }
            }

            // Loads the cache here when the version branch did not already load it.
            if (cachedSubTasks == null && ValvarelWebHost.IsRedisInUse())
            {
                cachedSubTasks = RedisHelper.GetAgentSubTasksWithAgentId(agentId);
            }

            // When a cached list exists it alone answers the request and the database is not
            // queried. Only Queued subtasks are returned, oldest QueuedTime first.
            if (cachedSubTasks != null)
            {
                var result = cachedSubTasks.Where(t => t.State == AgentTaskState.Queued).OrderBy(t => t.QueuedTime).ToList();

                // The optional limit query value caps the count; a value ParseInt cannot read
                // gives null, and then no cap applies.
                var limit = ObjectParser.ParseInt(Request.Query["limit"].ToString());

                if (limit != null)
                {
                    result = result.Take(limit.Value).ToList();
                }

                var resultAsArray = result.Select(x => new AgentQueuedSubtaskDto(x)).ToArray();

                foreach (var item in resultAsArray)
                {
                    try
                    {
                        // Scheduled task arguments arrive as JSON wrapping the real arguments and
                        // are replaced by the inner Arguments. If parsing throws, the item keeps
                        // its original arguments and the message from GetExceptionMessage is
                        // discarded.
                        if (item.Arguments != null && item.IsScheduledTask)
                        {
                            var scheduledTaskArgumentDto = JsonConvert.DeserializeObject<ScheduledTaskArgumentDto>(item.Arguments.ToString());
                            if (scheduledTaskArgumentDto != null)
                            {
                                item.Arguments = scheduledTaskArgumentDto.Arguments;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(ex, weltaRel.ExceptionHandler.Models.Language.English);
                    }

                }
                return Ok(new { Subtasks = resultAsArray });
            }

            // The database path is used when Redis is off or holds no list for this agent, with
            // the same Queued filter, ordering and limit.
            var tasks = _context.AgentSubtasks
                .Where(t => t.AgentId == agentId && t.State == AgentTaskState.Queued)
                .OrderBy(t => t.QueuedTime)
                .AsQueryable();

            var limitFromQuery = ObjectParser.ParseInt(Request.Query["limit"].ToString());

            if (limitFromQuery != null)
            {
                tasks = tasks.Take(limitFromQuery.Value);
            }

            // ProjectTo maps inside the query so only the needed columns are read; ToArray runs
            // it.
            var subTaskDtos = tasks.ProjectTo<AgentQueuedSubtaskDto>(_mapper.ConfigurationProvider).ToArray();

            foreach (var item in subTaskDtos)
            {
                try
                {
                    // Same unwrapping of scheduled task arguments as in the cached path above.
                    if (item.Arguments != null && item.IsScheduledTask)
                    {
                        var scheduledTaskArgumentDto = JsonConvert.DeserializeObject<ScheduledTaskArgumentDto>(item.Arguments.ToString());
                        if (scheduledTaskArgumentDto != null)
                        {
                            item.Arguments = scheduledTaskArgumentDto.Arguments;
                        }
                    }
                }
                catch (Exception ex)
                {
                    weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(ex, weltaRel.ExceptionHandler.Models.Language.English);
                }
            }

            return Ok(new { Subtasks = subTaskDtos });

        }
    }
}
