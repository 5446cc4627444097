/*
 * Stores what agents push to the server: uploaded log and quarantine files go into per-device
 * folders on disk, and IoC and firewall log entries become entity rows saved with one
 * SaveChangesAsync per request. Each endpoint looks up the agent by its route id and returns
 * NotFound when it is absent. Both upload endpoints take only the first form file and build a
 * folder name from the device name (whitespace removed) plus the agent id. They create that folder
 * if needed and call IsInsideFolder before overwriting the target file. Private helpers serialize
 * threat lookup through _semaphoreSlim, shift agent-local times to UTC, remove device policies,
 * and put admin-created policies first.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AutoMapper;
using Valvarel.RemoteAdministrator.AgentService.Helpers;
using Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Common.Helpers;
using System.Data.SqlClient;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.AgentService.Controllers
{
    public partial class AgentsController : Controller
    {
        [Authorize(Policy = "Agent")]
        [HttpPost("{agentId}/uploadLogFiles")]
        public async Task<IActionResult> UploadLogFiles(Guid agentId)
        {
            var agent = await _context.Agents.FirstOrDefaultAsync(x => x.Id == agentId);

            if (agent == null)
            {
                return NotFound();
            }

            // Only the first form file is used and any others are ignored; a request with no files
            // gets BadRequest.
            var file = Request.Form.Files.Any() ? Request.Form.Files[0] : null;

            if (file == null)
            {
                return BadRequest();
            }


            // The root folder for logs comes from the "LogInformation" setting, a JSON value read
            // into LogInformation. A missing row or a null deserialization result gives
            // BadRequest.
            var logSettings = await _context.Settings
                .FirstOrDefaultAsync(x => x.Key == "LogInformation");

            if (logSettings == null)
            {
                return BadRequest();
            }

            var logSettingsDeserializeObject = JsonConvert.DeserializeObject<LogInformation>(logSettings.Value);

            if (logSettingsDeserializeObject == null)
            {
                return BadRequest();
            }

            var device = await _context.Devices.FirstOrDefaultAsync(x => x.Id == agent.DeviceId);
            // Every whitespace character is removed, so a device named "Front Desk PC" gets the
            // folder "FrontDeskPC-<agentId>" under the configured FilePath.
            var deviceName = Regex.Replace(device.Name, @"\s", "");

            var savePath = Path.Combine(logSettingsDeserializeObject.FilePath, deviceName + '-' + agentId.ToString());

            // CreateDirectory also creates any missing parent folders of savePath.
            if (!Directory.Exists(savePath))
            {
                Directory.CreateDirectory(savePath);
            }

            // Path.GetFileName keeps only the part after the last directory separator of the
            // platform. A name that ends in a separator yields an empty string and is rejected.
            var fileName = Path.GetFileName(file.FileName);

            if (string.IsNullOrEmpty(fileName))
            {
                return BadRequest();
            }

            var filePath = Path.Combine(savePath, fileName);

            // This is a second guard: the resolved full path must begin with savePath followed by
            // a separator.
            if (!IsInsideFolder(savePath, filePath))
            {
                return BadRequest();
            }

            // FileMode.Create replaces an existing file of the same name, so a repeated upload
            // overwrites the earlier copy.
            using (var fileStream = new FileStream(filePath, FileMode.Create))
            {
                file.CopyTo(fileStream);
            }

            return Ok(true);
        }

        [Authorize(Policy = "Agent")]
        [HttpPost("{agentId}/logs/ioc")]
        public async Task<IActionResult> PostIoCLogs(Guid agentId, [FromBody] IoCLogAgentDto value)
        {
            // A missing or unreadable JSON body binds to null and is answered with 422.
            if (value is null)
            {
                return UnprocessableEntity();
            }

            var agent = await _context.Agents.FirstOrDefaultAsync(x => x.Id == agentId);

            if (agent == null)
            {
                return NotFound();
            }

            // Each entry becomes a new row with a fresh server Id, and the agent's own id is kept
            // in UniqueId. Null strings are stored as "". Rows are only queued here; the single
            // SaveChangesAsync below writes the whole batch.
            foreach (var entry in value.Entries)
            {
                var iocLog = new IoCLog()
                {
                    Id = Guid.NewGuid(),
                    AgentId = agent.Id,
                    CreationTime = ChangeDateTimeToUtc(entry.CreationTime),
                    IoCType = entry.IoCType,
                    Fingerprint = entry.Fingerprint ?? "",
                    Size = entry.Size,
                    Url = entry.Url ?? "",
                    FilePath = entry.FilePath ?? "",
                    Process = entry.Process ?? "",
                    Location = entry.Location ?? "",
                    Action = entry.Action,
                    UniqueId = entry.Id
                };

                await _context.IoCLogs.AddAsync(iocLog);
            }


            await _context.SaveChangesAsync();

            return Ok(true);
        }

        [Authorize(Policy = "Agent")]
        [HttpPost("{agentId}/uploadQuarantineFiles")]
        public async Task<IActionResult> UploadQuarantineFiles(Guid agentId)
        {
            var agent = await _context.Agents.FirstOrDefaultAsync(x => x.Id == agentId);

            if (agent == null)
            {
                return NotFound();
            }

            var file = Request.Form.Files.Any() ? Request.Form.Files[0] : null;

            if (file == null)
            {
                return BadRequest();
            }

            var device = await _context.Devices.FirstOrDefaultAsync(x => x.Id == agent.DeviceId);

            var deviceName = Regex.Replace(device.Name, @"\s", "");

            // Quarantine folders use '.' between the device name and the agent id, where log
            // folders use '-', and live under ClientQuarantineFilesPath.
            var savePath = Path.Combine(ValvarelWebHost.ClientQuarantineFilesPath(), deviceName + '.' + agentId.ToString());

            if (!Directory.Exists(savePath))
            {
                Directory.CreateDirectory(savePath);
            }

            var separatorChar = '.';
            // The name is split at every dot and only the first piece is used as the stored name,
            // e.g. "abc.exe.q" is stored as "abc". A name that begins with a dot gives an empty
            // first piece and BadRequest.
            var nameWithoutExtension = (Path.GetFileName(file.FileName) ?? string.Empty).Split(separatorChar);

            if (string.IsNullOrEmpty(nameWithoutExtension[0]))
            {
                return BadRequest();
            }

            String fileId = Path.Combine(savePath, nameWithoutExtension[0]);

            if (!IsInsideFolder(savePath, fileId))
            {
                return BadRequest();
            }
            
            // Uploads whose names share the same first piece overwrite each other in this folder.
            using (var fileStream = new FileStream(fileId, FileMode.Create))
            {
                file.CopyTo(fileStream);
            }

            return Ok(true);
        }

        [Authorize(Policy = "Agent")]
        [HttpPost("{agentId}/logs/firewall")]
        public async Task<IActionResult> PostFirewallLogs(Guid agentId, [FromBody] FirewallLogsDto value)
        {
            if (value is null)
            {
                return UnprocessableEntity();
            }

            var agent = await _context.Agents.FirstOrDefaultAsync(x => x.Id == agentId);

            if (agent == null)
            {
                return NotFound();
            }

            // Values are copied unchanged: nulls are not replaced and the time is not converted.
            foreach (var entry in value.Entries)
            {
                var firewallLog = new FirewallLog()
                {
                    Id = Guid.NewGuid(),
                    AgentId = agent.Id,
                    UniqueId = entry.Id,
                    CreationTime = entry.CreationTime,
                    PFRuleName = entry.PFRuleName,
                    LocalPort = entry.LocalPort,
                    RemotePort = entry.RemotePort,
                    LocalAddress = entry.LocalAddress,
                    RemoteAddress = entry.RemoteAddress,
                    ApplicationPath = entry.ApplicationPath,
                    PFRuleProtocolType = entry.Protocol,
                    IsOutbound = entry.IsOutbound
                };

                await _context.FirewallLogs.AddAsync(firewallLog);
            }


            await _context.SaveChangesAsync();

            return Ok(true);
        }

        /// <summary>
        /// Finds a threat by name, and also by type unless the type is Undefined, or adds a new
        /// one. On a hit it refreshes ModificationTime, then saves. Callers that share
        /// _semaphoreSlim run one at a time, and the finally block releases it even when saving
        /// throws.
        /// </summary>
        private async Task<Threat> AddOrGetThreat(string name, ThreatType threatType = ThreatType.Undefined)
        {
            await _semaphoreSlim.WaitAsync();

            Threat threat;

            try
            {
                // With ThreatType.Undefined the first threat with that name matches, whatever type
                // it has stored.
                threat = threatType != ThreatType.Undefined
                    ? _context.Threats.FirstOrDefault(x => x.Name == name && x.ThreatType == threatType)
                    : _context.Threats.FirstOrDefault(x => x.Name == name);


                if (threat == null)
                {
                    threat = new Threat()
                    {
                        Id = Guid.NewGuid(),
                        Name = name,
                        ThreatType = threatType,
                        CreationTime = DateTime.UtcNow,
                        ModificationTime = DateTime.UtcNow
                    };

                    _context.Threats.Add(threat);
                }
                else
                {
                    threat.ModificationTime = DateTime.UtcNow;
                }

                try
                {
                    await _context.SaveChangesAsync();
                }
                catch (DbUpdateException ex)
                {
                    ex.GetExceptionMessage();
                    // SQL Server errors 2627 and 2601 are unique-constraint and unique-index
                    // violations. For those the in-memory threat object is returned instead of
                    // throwing; any other update error is rethrown.
                    if (ex.InnerException is SqlException { Number: 2627 or 2601 })
                        return threat;
                    throw;
                }
            }
            finally
            {
                _semaphoreSlim.Release();
            }
            
            return await Task.FromResult(threat);
        }

        /// <summary>
        /// The root is normalized to a full path with exactly one trailing separator, so
        /// "C:\logs\a" does not accept the sibling "C:\logs\ab\x". The comparison is ordinal and
        /// therefore case-sensitive.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
        }

        /// <summary>
        /// Whatever Kind the value carries is overridden to Local, so it is read as server local
        /// time and then shifted to UTC. For example, on a server at UTC+2, 10:00 becomes 08:00. If
        /// the conversion throws, the current UTC time is returned.
        /// </summary>
        private DateTime ChangeDateTimeToUtc(DateTime dateOfDetection)
        {
            if (dateOfDetection == DateTime.MinValue) //This date should never come here
            {
                dateOfDetection = DateTime.UtcNow;
            }

            try
            {
                var specificTime = DateTime.SpecifyKind(dateOfDetection, DateTimeKind.Local);
                var specificTimeToUTC = specificTime.ToUniversalTime();

                return specificTimeToUTC;
            }
            catch (Exception ee)
            {
                ee.GetExceptionMessage();
                return DateTime.UtcNow;
            }
        }

        private void DeleteUnwantedDevicePolicy(IEnumerable<DevicePolicy> devicePolicies)
        {
            // The removal is saved at once and synchronously, together with any other changes
            // already pending on _context.
            _context.DevicePolicies.RemoveRange(devicePolicies);

            _context.SaveChanges();
        }

        /// <summary>
        /// For each policy that has a CreatedByUserId property, UserRoleHelper is asked whether
        /// that user is an admin. The result lists admin-created policies first, then all others,
        /// each group in input order. For example, [A(user), B(admin), C(admin)] becomes [B, C, A].
        /// A null list is returned as null.
        /// </summary>
        private async Task<List<T>> AdminPreference<T>(List<T> policies, ValvarelDbContext _context )
        {
            List<T> adminPolicies = new List<T>();
            if (policies != null)
            {
                foreach (T policy in policies)
                {
                    Type type = policy.GetType();
                    
                    System.Reflection.PropertyInfo propertyCreatedBy = type.GetProperty("CreatedByUserId");

                    if (propertyCreatedBy != null)
                    {
                        // The property value is unboxed straight to Guid.
                        Guid userId = (Guid)propertyCreatedBy.GetValue(policy);
                        
                        UserHelperResponse response = await UserRoleHelper.CheckUserAdmin(_context, userId);
                        
                        if (response.IsAdmin == true)
                        {
                            adminPolicies.Add(policy);
                        }
                    }
                }

                var normalPolicies = policies.Except(adminPolicies);

                // Except and Union use default equality, so duplicate entries in the input appear
                // only once in the result.
                policies = adminPolicies.Union(normalPolicies).ToList();
            }

            return await Task.FromResult(policies);
        }
    }
}
