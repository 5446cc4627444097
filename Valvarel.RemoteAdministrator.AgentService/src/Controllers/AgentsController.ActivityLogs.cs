/*
 * Receives reports that agents post about a device's network use, file integrity, media activity,
 * external drives, Windows updates and file scans, and stores them through the shared EF Core
 * context _context. Most actions first resolve the agent by the route's agentId and answer
 * BadRequest or NotFound when it is absent. They then map the request items to entities, add or
 * update them, and commit everything with one SaveChangesAsync at the end. The external-media
 * permission endpoints form a pair: an agent posts a permission, then reads its status back by its
 * unique id. The file-scan action also keeps a per-agent real-time scan log and, when Redis is in
 * use, pushes file-hash threats there.
 */
using Valvarel.RemoteAdministrator.AgentService.Data;
using Valvarel.RemoteAdministrator.AgentService.Extensions;
using Valvarel.RemoteAdministrator.AgentService.Helpers;
using Valvarel.RemoteAdministrator.AgentService.Models;
using Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Data;

namespace Valvarel.RemoteAdministrator.AgentService.Controllers
{
    public partial class AgentsController : Controller
    {
        /// <summary>
        /// Keeps one row per device and application name: an existing row is overwritten with the
        /// newest time and totals, otherwise a new row is inserted. Success returns true in the
        /// body.
        /// </summary>
        [Authorize(Policy = "Agent")]
        [HttpPost("{agentId}/logs/internetActivity")]
        public async Task<IActionResult> SetInternetActivityLogs(Guid agentId, [FromBody] List<InternetActivityLogsRequest> internetActivityLogs)
        {
            if (internetActivityLogs == null)
            {
                return BadRequest();
            }

            // The agent is loaded twice: once here to test that it exists, and once to project its
            // Device so DeviceId can be set on each log.
            var agent = await _context.Agents.FirstOrDefaultAsync(x => x.Id == agentId);
            var device = (await _context.Agents.Include(x => x.Device).Where(x => x.Id == agentId)
                                               .Select(x => x.Device)
                                               .FirstOrDefaultAsync())!;
            if (agent != null)
            {
                foreach (var item in internetActivityLogs)
                {
                    // Upload and Download are divided by 1024 before storing, and zero or negative
                    // values become 0; for example an Upload of 2048 is stored as 2 and -5 is
                    // stored as 0.
                    var kbToMbUpload = item.Upload > 0 ? (item.Upload / 1024) : 0;
                    var kbToMbDownload = item.Download > 0 ? (item.Download / 1024) : 0;
                    var internetActivityLog = new InternetActivityLog
                    {
                        DeviceId = device.Id,
                        CreationTime = item.CreationTime,
                        AppName = item.AppName,
                        Upload = kbToMbUpload,
                        Download = kbToMbDownload
                    };

                    // Rows are matched on DeviceId and AppName only, so CreationTime does not tell
                    // rows apart.
                    var hasItem = await _context.InternetActivityLogs.Where(x => x.DeviceId == device.Id && x.AppName == item.AppName).FirstOrDefaultAsync();
                    if (hasItem == null)
                    {
                        await _context.InternetActivityLogs.AddAsync(internetActivityLog);
                    }
                    else
                    {
                        // The existing row's values are replaced, not added to.
                        hasItem.CreationTime = item.CreationTime;
                        hasItem.Upload = kbToMbUpload;
                        hasItem.Download = kbToMbDownload;
                    }
                }
            }
            else
            {
                return BadRequest();
            }
            // Pending inserts and updates from the loop are committed together here.
            await _context.SaveChangesAsync();

            return Ok(true);
        }

        /// <summary>
        /// Every item becomes a new FileIntegrity row for the agent's device, and nothing is
        /// matched against earlier rows, so posting the same list twice stores it twice.
        /// </summary>
        [Authorize(Policy = "Agent")]
        [HttpPost("{agentId}/logs/fileIntegrity")]
        public async Task<IActionResult> SetFileIntegrity(Guid agentId, [FromBody] List<FileIntegrityRequest> fileIntegrities)
        {
            if (fileIntegrities == null)
            {
                return BadRequest();
            }

            var agent = await _context.Agents.FirstOrDefaultAsync(x => x.Id == agentId);
            if (agent != null)
            {
                foreach (var item in fileIntegrities)
                {
                    var fileIntegrity = new FileIntegrity
                    {
                        DeviceId = agent.DeviceId,
                        FilePath = item.FilePath,
                        FileHash = item.FileHash,
                        SerialNumber = item.SerialNumber,
                        TaskId = item.TaskId
                    };
                    await _context.FileIntegrities.AddAsync(fileIntegrity);
                }
            }
            else
            {
                return BadRequest();
            }
            await _context.SaveChangesAsync();
            // Unlike the other log actions, success here returns an empty Ok with no body.
            return Ok();
        }

        [Authorize(Policy = "Agent")]
        [HttpPost("{agentId}/logs/mediaActivity")]
        public async Task<IActionResult> SetMediaActivityLogs(Guid agentId, [FromBody] List<MediaActivityLogsRequest> mediaActivityLogs)
        {
            if (mediaActivityLogs == null)
            {
                return BadRequest();
            }

            var agent = await _context.Agents.FirstOrDefaultAsync(x => x.Id == agentId);
            if (agent != null)
            {
                foreach (var item in mediaActivityLogs)
                {
                    var mediaActivityLog = new MediaActivityLog
                    {
                        DeviceId = agent.DeviceId,
                        Name = item.Name,
                        SerialNumber = item.SerialNumber,
                        Status = item.Status,
                        SceneId = item.SceneId,
                        CreationTime = new DateTime(item.CreationTime)
                    };
                    await _context.MediaActivityLogs.AddAsync(mediaActivityLog);
                }
            }
            else
            {
                return BadRequest();
            }
            await _context.SaveChangesAsync();
            return Ok(true);
        }

        /// <summary>
        /// POST and PATCH on the same state route both go to PrivateSyncAgent, so the two verbs
        /// behave the same.
        /// </summary>
        [Authorize(Policy = "Agent")]
        [HttpPost("{agentId}/state")]
        public async Task<IActionResult> SyncAgentPost(Guid agentId, [FromBody] AgentSnapshot snapshot)
            => await PrivateSyncAgent(agentId, snapshot);

        [Authorize(Policy = "Agent")]
        [HttpPatch("{agentId}/state")]
        public async Task<IActionResult> SyncAgent(Guid agentId, [FromBody] AgentSnapshot snapshot)
            => await PrivateSyncAgent(agentId, snapshot);

        [Authorize(Policy = "Agent")]
        [HttpPost("{agentId}/windowsUpdates")]
        public async Task<IActionResult> SetWindowsUpdates(Guid agentId, [FromBody] WindowsUpdateSnapshot value)
        {
            // Device and its WindowsUpdates are loaded with the agent so the stored list is
            // available to pass to Sync below.
            var agent = await _context.Agents
                        .Include(x => x.Device)
                        .Include(x => x.Device.WindowsUpdates)
                        .FirstOrDefaultAsync(x => x.Id == agentId);

            if (agent == null)
            {
                return NotFound();
            }

            var updates = new WindowsUpdatesSynchronizer(agent.Device);
            // A snapshot whose Updates is null is synced as an empty list.
            updates.Sync(value.Updates ?? new List<WindowsUpdateDto>(), agent.Device.WindowsUpdates);
            await _context.SaveChangesAsync();

            return Ok(true);
        }

        [Authorize(Policy = "Agent")]
        [HttpPost("{agentId}/logs/externalmedia")]
        public async Task<IActionResult> PostMediaLogs(Guid agentId, [FromBody] ExternalMediaLogDto value)
        {
            // The agent is checked before the body, so an unknown agent gets 404 even when the
            // body is missing.
            var agent = await _context.Agents.Include(x => x.Device).FirstOrDefaultAsync(x => x.Id == agentId);
            if (agent == null)
            {
                return NotFound();
            }

            if (value == null)
            {
                return UnprocessableEntity();
            }

            // With null Entries nothing is changed, yet the call still saves and returns 200.
            if (value.Entries != null)
            {
                foreach (var entry in value.Entries)
                {
                    // Entries are matched by LogId alone, across all devices, so a later report
                    // with a known LogId changes only RemovedDate and keeps the other stored
                    // fields.
                    var dbEntry = await _context.ExternalMediaLogs.FirstOrDefaultAsync(x => x.LogId == entry.LogId);
                    if (dbEntry != null)
                    {
                        dbEntry.RemovedDate = entry.RemovedDate;
                    }
                    else
                    {
                        var mediaLog = new ExternalMediaLog
                        {
                            Id = Guid.NewGuid(),
                            LogId = entry.LogId,
                            ActiveUser = entry.ActiveUser,
                            DeviceId = agent.DeviceId,
                            IpAddress = agent.Device.OldHostAddress,
                            AddedDate = entry.AddedDate,
                            RemovedDate = entry.RemovedDate,
                            DriveSerialNumber = entry.DriveSerialNumber,
                            ControlType = entry.ControlType,
                            Vendor = entry.Vendor,
                            Model = entry.Model,
                            DriveName = entry.DriveName,
                            Status = entry.MediaStatus,
                        };
                        await _context.ExternalMediaLogs.AddAsync(mediaLog);
                    }
                }
            }

            await _context.SaveChangesAsync();

            return Ok();
        }

        [Authorize(Policy = "Agent")]
        [HttpPost("{agentId}/permission/externalmedia")]
        public async Task<IActionResult> PostMediaPermission(Guid agentId, [FromBody] ExternalMediaPermissionDto entry)
        {
            var agent = await _context.Agents.Include(x => x.Device).FirstOrDefaultAsync(x => x.Id == agentId);
            if (agent == null)
            {
                return NotFound();
            }

            if (entry == null)
            {
                return UnprocessableEntity();
            }

            // Each call inserts a new permission row, and UniqueId is not checked against existing
            // rows.
            var permission = new ExternalMediaPermission()
            {
                Id = Guid.NewGuid(),
                PermissionId = entry.UniqueId,
                ActiveUser = entry.ActiveUser,
                DeviceId = agent.DeviceId,
                IpAddress = entry.NetworkAdapters.FirstOrDefault(x => x.IPv4Address == agent.Device.OldHostAddress)?.IPv4Address,
                AddedDate = entry.AddedDate,
                DriveSerialNumber = entry.DriveSerialNumber,
                ControlType = entry.ControlType,
                Vendor = entry.Vendor,
                Model = entry.Model,
                DriveName = entry.DriveName,
                Status = entry.MediaStatus,
                AgentMessage = entry.AgentMessage!,
            };

            await _context.ExternalMediaPermissions.AddAsync(permission);
            await _context.SaveChangesAsync();

            // The row is saved before this check, which receives the same context, so the new
            // permission is already stored when the check runs.
            await NotificationHelper.CheckExternalMediaForNotifications(_context);

            return Ok();
        }

        [Authorize(Policy = "Agent")]
        [HttpGet("{agentId}/{uniqueId}/getMediaPermission")]
        public async Task<IActionResult> GetMediaPermission(Guid agentId, Guid uniqueId)
        {
            var agent = await _context.Agents.FirstOrDefaultAsync(x => x.Id == agentId);
            // The permission is found by PermissionId alone; the agent only has to exist and need
            // not own the permission.
            var permissionMedia = await _context.ExternalMediaPermissions.FirstOrDefaultAsync(x => x.PermissionId == uniqueId);
            if (agent == null || permissionMedia == null)
            {
                return BadRequest();
            }

            var status = new
            {
                Id = permissionMedia.PermissionId,
                Status = permissionMedia.Status,
                AdminMessage = permissionMedia.AdminMessage ?? string.Empty,
                AuthorizationPeriod = permissionMedia.AuthorizationPeriod,
            };

            return Ok(status);
        }

        [Authorize(Policy = "Agent")]
        [HttpPost("{agentId}/logs/files")]
        public async Task<IActionResult> PostMalware(Guid agentId, [FromBody] FileScanLogBundleDto? value)
        {
            var agent = await _context.Agents.FirstOrDefaultAsync(x => x.Id == agentId);
            if (agent == null)
            {
                return NotFound();
            }

            if (value == null || !value.Validate())
            {
                return UnprocessableEntity();
            }

            // The first real-time scan log found for the agent is reused across calls, and a new
            // one is created only when none is found.
            var scanLog = await _context.ScanLogs.FirstOrDefaultAsync(x => x.ScanType == ScanTypeEnum.RealTime && x.AgentId == agentId);

            // A default StartTime or EndTime is replaced with the current UTC time.
            value.StartTime = value.StartTime == DateTime.MinValue ? DateTime.UtcNow : value.StartTime;
            value.EndTime = value.EndTime == DateTime.MinValue ? DateTime.UtcNow : value.EndTime;
            if (value.Entries != null)
            {
                // TotalItems is raised to at least the number of entries: 3 with 5 entries becomes
                // 5, while 10 with 5 entries stays 10. Without an entry list it becomes 0.
                value.TotalItems = value.TotalItems < value.Entries.Count() ? value.Entries.Count() : value.TotalItems;
            }
            else
            {
                value.TotalItems = 0;
            }

            if (scanLog == null)
            {
                // Start and end dates are set only when the log is created, and later calls leave
                // them unchanged on an existing log.
                scanLog = new ScanLog
                {
                    Id = Guid.NewGuid(),
                    AgentId = agentId,
                    StartDate = ChangeDateTimeToUtc(value.StartTime),
                    EndDate = ChangeDateTimeToUtc(value.EndTime),
                    ScanType = ScanTypeEnum.RealTime
                };
                await _context.ScanLogs.AddAsync(scanLog);
            }

            // Redis
            var lastVersion = RedisHelper.GetThreatsLastVersion();
            // lastVersion is read once before the loop, so every threat written below gets the
            // same version lastVersion + 1; with lastVersion 7, all entries are stored as version
            // 8.
            if (value.Entries != null)
            {
                foreach (var entry in value.Entries)
                {
                    // A fingerprint that does not parse as MD5 ends the request with 422 at once,
                    // before the final SaveChangesAsync.
                    var fingerprint = HashString.TryParseMD5(entry.Fingerprint);
                    if (fingerprint == null)
                    {
                        return UnprocessableEntity();
                    }

                    var detectedTimeAsUtc = ChangeDateTimeToUtc(entry.DetectedAt);
                    var threat = await AddOrGetThreat(entry.Threat, ThreatType.File);
                    var threatLogEntry = new FileScanLogEntry
                    {
                        Id = Guid.NewGuid(),

                        AgentId = agent.Id,
                        ThreatId = threat.Id,

                        Location = entry.Location,

                        CreationTime = DateTime.UtcNow,
                        DetectedAt = detectedTimeAsUtc == DateTime.MinValue ? DateTime.UtcNow : detectedTimeAsUtc,

                        Fingerprint = fingerprint.Value,
                        Size = entry.Size,
                        Action = entry.Action,
                        Category = entry.Category,
                        UniqueId = entry.Id,
                        ScanLogId = scanLog.Id
                    };

                    await _context.FileScanLogEntries.AddAsync(threatLogEntry);

                    // Only file-hash entries go to Redis, keyed by the fingerprint's string form,
                    // and only when Redis is in use and the bundle asks for it.
                    if (ValvarelWebHost.IsRedisInUse() && value.IsEntriesSaveToRedis)
                    {
                        if (entry.SignatureType == SignatureType.FileHash)
                        {
                            var threatDto = new ThreatsForRedisDto
                            {
                                Name = threat.Name,
                                Version = lastVersion + 1,
                            };
                            RedisHelper.SetThreatsToRedis(threatLogEntry.Fingerprint.ToString(), threatDto);
                        }
                    }
                }
            }

            // ChangeThreatVersion runs once per request after all entries, and only when the
            // bundle also sets IsChangeThreatVersion.
            if (ValvarelWebHost.IsRedisInUse() && value.IsEntriesSaveToRedis && value.IsChangeThreatVersion)
            {
                RedisHelper.ChangeThreatVersion(lastVersion);
            }

            // Counts accumulate on the reused log: with 4 infected already and TotalItems 5 it
            // becomes 9, and ScannedObjectsCount is set to that same 9.
            scanLog.InfectedObjectsCount += value.TotalItems;
            scanLog.ScannedObjectsCount = scanLog.InfectedObjectsCount;

            await _context.SaveChangesAsync();

            // The response body is the version read before the loop, not lastVersion + 1.
            return Ok(lastVersion);
        }
    }
}
