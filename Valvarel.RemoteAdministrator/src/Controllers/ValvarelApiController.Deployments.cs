/*
 * Provides API actions that take in a zipped update package and store its records, page through
 * deployments and threat log entries, and queue the creation of agent installer packages. Each
 * action first checks whether the caller's IP is blocked. It then creates an audit log entry,
 * reads the API key, and writes an error or information audit record on every return after that
 * point. Data goes through the shared database context `_context` and mapper `_mapper`. Installer
 * packages are built later by a scheduled task, after the deployment rows are saved with status
 * Resolving.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Installer;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using static Valvarel.RemoteAdministrator.Models.DataContracts.ValvarelApiDto;
using Valvarel.RemoteAdministrator.Models.Helpers;
using Valvarel.RemoteAdministrator.Workflow;
using weltaRel.ExceptionHandler;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.IO.Compression;
using System.Net.Http.Headers;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class ValvarelApiController : Microsoft.AspNetCore.Mvc.Controller
    {
        /// <summary>
        /// Both the request body limit and the multipart body limit are raised to 2147483648 bytes
        /// (2 GiB), so large update archives are not cut off by the framework's default size caps.
        /// </summary>
        [RequestSizeLimit(2147483648)]
        [RequestFormLimits(MultipartBodyLengthLimit = 2147483648)]
        [HttpPost]
        [Route("updates/upload")]
        public async Task<IActionResult> UploadUpdate(IFormFile updateFile)
        {
            // A blocked caller gets Forbid before any audit log is created, so no audit record is
            // written for it.
            var isBlocked = await CheckIpIsBlockedAsync();
            if (isBlocked) return Forbid();

            var log = CreateAuditLog();
            var apiKey = GetApiKey();

            try
            {
                var file = updateFile;
                // Only the client-declared ContentType is checked, with an exact, case-sensitive
                // match against the two zip MIME types; for example "application/octet-stream"
                // gets a 400 even if the body is a valid zip.
                if (!file.ContentType.Equals("application/x-zip-compressed") && !file.ContentType.Equals("application/zip"))
                {
                    await AuditLogError(log, apiKey);
                    return BadRequest(new { Message = "File is not valid" });
                }

                var uploadsFolder = ValvarelWebHost.UpdatePath();
                if (!Directory.Exists(uploadsFolder))
                {
                    Directory.CreateDirectory(uploadsFolder);
                }

                // The name comes from the Content-Disposition header with its quotes trimmed, and
                // Path.GetFileName keeps only the last segment, so "dir/update.zip" is saved as
                // "update.zip" in the updates folder; FileMode.Create overwrites any file of that
                // name.
                var fileName = Path.GetFileName(ContentDispositionHeaderValue.Parse(file.ContentDisposition).FileName.Trim('"'));
                var fullPath = Path.Combine(uploadsFolder, fileName);
                using (FileStream stream = new FileStream(fullPath, FileMode.Create))
                {
                    file.CopyTo(stream);
                }

                // Each upload extracts its config into a new GUID-named folder, and the trailing
                // separator stops the later prefix check from also matching a sibling such as
                // "<guid>x".
                var folderKey = Guid.NewGuid().ToString();
                var folderPath = Path.Combine(uploadsFolder, folderKey);
                if (!folderPath.EndsWith(Path.DirectorySeparatorChar))
                    folderPath += Path.DirectorySeparatorChar;

                using (ZipArchive archive = ZipFile.OpenRead(fullPath))
                {
                    // config.cfg must sit at the archive root under exactly that name; the
                    // comparison is ordinal, so "sub/config.cfg" or "Config.cfg" counts as
                    // missing.
                    var configFile = archive.Entries.FirstOrDefault(x => x.FullName == "config.cfg");
                    if (configFile == null)
                    {
                        // The archive is disposed before the zip is deleted, so the open handle on
                        // the file does not block the deletion.
                        archive.Dispose();
                        FileHelper.DeleteFolderOrFile(fullPath);
                        await AuditLogError(log, apiKey);
                        return BadRequest(new { Message = "Corrupted File" });
                    }

                    if (!Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                    }

                    ResetDatabaseDto resetDatabaseDto = null;
                    // Resolving the full path and requiring the GUID-folder prefix keeps the
                    // extracted config inside that folder; any other result cleans up and reports
                    // a corrupted file.
                    var destinationPath = Path.GetFullPath(Path.Combine(folderPath, configFile.FullName));
                    if (destinationPath.StartsWith(folderPath, StringComparison.Ordinal))
                    {
                        configFile.ExtractToFile(destinationPath);
                        using (var sr = new StreamReader(destinationPath))
                        {
                            var jsonData = sr.ReadToEnd();
                            // Malformed JSON throws and is handled by the catch block ("File
                            // corrupted."), while an empty file or the JSON literal null yields
                            // null and is rejected just below.
                            resetDatabaseDto = JsonConvert.DeserializeObject<ResetDatabaseDto>(jsonData);
                        }
                    }
                    else
                    {
                        archive.Dispose();
                        FileHelper.DeleteFolderOrFile(fullPath, folderPath);
                        await AuditLogError(log, apiKey);
                        return BadRequest(new { Message = "Corrupted File" });
                    }

                    if (resetDatabaseDto == null)
                    {
                        archive.Dispose();
                        FileHelper.DeleteFolderOrFile(fullPath, folderPath);
                        await AuditLogError(log, apiKey);
                        return BadRequest(new { Message = "Corrupted File" });
                    }

                    // Every entry ending in .7z or .zip (case-insensitive) is handled. Each one is
                    // extracted to the same path, named by the config's AttachmentId with no
                    // extension, and overwrite is on, so with several matches the last one in
                    // archive order remains.
                    var isFound = false;
                    foreach (var entry in archive.Entries)
                    {
                        if (entry.FullName.EndsWith(".7z", StringComparison.OrdinalIgnoreCase) || entry.FullName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                        {
                            isFound = true;
                            destinationPath = Path.GetFullPath(Path.Combine(uploadsFolder, resetDatabaseDto.AttachmentId.ToString()));
                            if (destinationPath.StartsWith(uploadsFolder, StringComparison.Ordinal))
                            {
                                entry.ExtractToFile(destinationPath, true);
                                // Existing rows are looked up by id, so uploading the same package
                                // again updates those rows instead of inserting duplicates; the
                                // two flags record which rows already existed.
                                var isAttachmentFound = false;
                                var isResetDatabaseFound = false;
                                var attachment = await _context.Attachments.FirstOrDefaultAsync(x => x.Id == resetDatabaseDto.Attachment.Id);
                                if (attachment == null)
                                {
                                    attachment = new Attachment();
                                }
                                else
                                {
                                    isAttachmentFound = true;
                                }

                                var resetDatabase = await _context.ResetDatabases.FirstOrDefaultAsync(x => x.Id == resetDatabaseDto.Id);
                                if (resetDatabase == null)
                                {
                                    resetDatabase = new ResetDatabase();
                                }
                                else
                                {
                                    isResetDatabaseFound = true;
                                }

                                // The DTO values are applied in both cases, found or new, before
                                // any new entity is attached to the context.
                                resetDatabaseDto.Attachment.MapTo(attachment);
                                resetDatabaseDto.MapTo(resetDatabase);

                                // A new attachment gets the reset-database row in its
                                // ResetDatabases collection and is added; a new reset-database row
                                // is also added directly, whether or not its attachment already
                                // existed.
                                if (!isAttachmentFound)
                                {
                                    attachment.ResetDatabases.Add(resetDatabase);
                                    _context.Attachments.Add(attachment);
                                }

                                if (!isResetDatabaseFound)
                                {
                                    _context.ResetDatabases.Add(resetDatabase);
                                }

                                // Changes are saved once for each matching archive entry, inside
                                // the loop.
                                await _context.SaveChangesAsync();
                            }
                        }
                    }

                    // This is reached only after config.cfg has been read successfully; a package
                    // with no .7z or .zip entry is rejected.
                    if (!isFound)
                    {
                        await AuditLogError(log, apiKey);
                        return BadRequest(new { Message = "Corrupted File" });
                    }
                }

                // On success the uploaded zip and the GUID folder holding the extracted config are
                // removed; the extracted attachment stays in the updates folder.
                FileHelper.DeleteFolderOrFile(fullPath, folderPath);
            }
            catch (Exception ex)
            {
                await AuditLogError(log, apiKey);
                // The result of GetExceptionMessage is not used; the client always receives the
                // fixed "File corrupted." text.
                ExceptionHandler.GetExceptionMessage(ex);
                return BadRequest(new { Message = "File corrupted." });
            }

            await AuditLogInformation(log, apiKey, "POST", "Installers");

            return Ok(new { Message = "Update installed successfully." });
        }


        [HttpGet("deployments")]
        public async Task<IActionResult> GetDeployments(
            [FromQuery] int skip = 0, [FromQuery] int limit = 100)
        {
            var isBlocked = await CheckIpIsBlockedAsync();
            if (isBlocked) return Forbid();

            var log = CreateAuditLog();
            var apiKey = GetApiKey();


            // CheckLimitAndSkip validates the paging values and supplies the error message when
            // they fail.
            if (!CheckLimitAndSkip(skip, limit, out var message))
            {
                await AuditLogError(log, apiKey);
                return BadRequest(new { Message = message });
            }

            // The total is counted over the whole table in its own query, apart from the page.
            long totalCount = await _context.Deployments.LongCountAsync();

            // The paged query is passed on as an IQueryable without being materialized here, and
            // no ordering is applied before Skip/Take.
            var deployments = _context.Deployments.Skip(skip).Take(limit);

            await AuditLogInformation(log, apiKey, "GET", "Deployments");

            // The second value is skip + limit whatever the page size turns out to be; for example
            // skip 0, limit 100 gives 100 even when only 40 rows exist.
            return Ok(
                new ApiGeneralReturn(totalCount, skip + limit, deployments));
        }

        [HttpPost("deployments/new")]
        public async Task<IActionResult> CreateDeployment([FromBody] ApiCreateInstallerDto apiCreateInstallerDto)
        {
            var isBlocked = await CheckIpIsBlockedAsync();
            if (isBlocked) return Forbid();

            var log = CreateAuditLog();

            var apiKey = GetApiKey();

            // Edition is forced to Agent, whatever the request body sent.
            apiCreateInstallerDto.Edition = AgentType.Agent;

            try
            {
                // An empty GroupId means no group; a non-empty id must match an existing group.
                if (apiCreateInstallerDto.GroupId != Guid.Empty)
                {
                    var group = await _context.Groups.FirstOrDefaultAsync(x => x.Id == apiCreateInstallerDto.GroupId);
                    if (group == null)
                    {
                        await AuditLogError(log, apiKey);
                        return BadRequest(new { Message = "Group id is invalid" });
                    }
                }

                if (apiCreateInstallerDto.ApiOperatingSystem == ApiOperatingSystem.Undefined)
                {
                    await AuditLogError(log, apiKey);
                    return BadRequest(new { Message = "ApiOperatingSystem should be defined." });
                }

                // Of the defined operating systems, only Windows7 and Windows10 pass; every other
                // value is rejected.
                if (apiCreateInstallerDto.ApiOperatingSystem != ApiOperatingSystem.Windows7
                    && apiCreateInstallerDto.ApiOperatingSystem != ApiOperatingSystem.Windows10)
                {
                    await AuditLogError(log, apiKey);
                    return BadRequest(new { Message = "ApiOperatingSystem value must be entered correctly." });
                }

                if (apiCreateInstallerDto.Language == Language.Undefined)
                {
                    await AuditLogError(log, apiKey);
                    return BadRequest(new { Message = "Language should be defined." });
                }

                if (apiCreateInstallerDto.Language != Language.English && apiCreateInstallerDto.Language != Language.Turkish)
                {
                    await AuditLogError(log, apiKey);
                    return BadRequest(new { Message = "Language value must be entered correctly." });
                }

                var valvarelOperatingSystem = GetOperatingSystemFromPlatform(apiCreateInstallerDto.ApiOperatingSystem);

                // Installers with a version are loaded. Any whose file, named by its Id under the
                // offline installers path, is missing has its Version cleared and saved, so it
                // drops out of the availability check here and in later calls.
                var installersCheck = await _context.Installers.Where(x => x.Version != null && x.Version != string.Empty).ToListAsync();
                var serverPath = ValvarelWebHost.OfflineInstallersPath();
                foreach (var installer in installersCheck)
                {
                    var absolutePath = Path.Combine(serverPath, installer.Id.ToString());
                    if (!System.IO.File.Exists(absolutePath))
                    {
                        installer.Version = null;
                    }
                }
                await _context.SaveChangesAsync();

                // Available installers are reduced to architecture, OS flags and language, which
                // is all the match below needs.
                var installers = installersCheck.Where(x => x.Version != null).Select(x =>
                    new { x.Architecture, x.ValvarelOperatingSystem, x.Language }).ToList();

                var deployments = new List<Guid>();

                // With no host given, the audience value is used, with every occurrence of the
                // substring "7501" replaced by "7500".
                if (string.IsNullOrEmpty(apiCreateInstallerDto.Host))
                {
                    apiCreateInstallerDto.Host = ValvarelWebHost.GetAudience();
                    apiCreateInstallerDto.Host = apiCreateInstallerDto.Host.Replace("7501", "7500");
                }

                var createInstallerDto = _mapper.Map<CreateInstallerDto>(apiCreateInstallerDto);
                createInstallerDto.Platforms = new List<int>() { apiCreateInstallerDto.is32Bit ? 4 : 3 /* PlatformHelper codes: 4 = X86, 3 = Amd64 */ };

                // Platforms always holds exactly one code here, so this loop runs once per
                // request.
                foreach (var platformId in createInstallerDto.Platforms)
                {
                    var architecture = PlatformHelper.GetArchitectureFromPlatform(platformId);
                    // For an Isolated architecture the ForIsolated flag is added to the OS flags
                    // before matching, so it must also be set on the installer.
                    if (architecture == DeviceArchitecture.Isolated)
                    {
                        valvarelOperatingSystem |= ValvarelOperatingSystemFlag.ForIsolated;
                    }

                    // An installer must match language, OS flags and architecture exactly; for
                    // example Windows10, English, 32-bit fails when only an Amd64 installer
                    // exists.
                    if (!installers.Any(x =>
                        x.Language == apiCreateInstallerDto.Language &&
                        x.ValvarelOperatingSystem == valvarelOperatingSystem &&
                        x.Architecture == architecture))
                    {
                        await AuditLogError(log, apiKey);
                        return BadRequest(new { Message = "No installer found with the entered property" });
                    }


                    // An empty GroupId is stored as null instead of Guid.Empty.
                    var deployment = new Deployment
                    {
                        AgentType = createInstallerDto.Edition,
                        Architecture = architecture,
                        ValvarelOperatingSystem = valvarelOperatingSystem,
                        Host = createInstallerDto.Host,
                        Language = createInstallerDto.Language,
                        Status = DeploymentStatus.Resolving,
                        GroupId = createInstallerDto.GroupId == Guid.Empty ? null : createInstallerDto.GroupId
                    };
                    _context.Deployments.Add(deployment);
                    // The collected ids are handed to package creation in the scheduled task.
                    deployments.Add(deployment.Id);
                }

                await _context.SaveChangesAsync();

                // Package creation is scheduled to start after 10 seconds, once the rows are
                // saved, so the response returns before any package is built.
                WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(10), async () =>
                {
                    var valvarelProtInstaller = new LansaRaInstaller();
                    await valvarelProtInstaller.CreateInstallerPackage(deployments, createInstallerDto);
                }, true);

                await AuditLogInformation(log, apiKey, "POST", "Deployments");

                // Success means the deployments were queued, not that their packages exist yet.
                return Ok(new { Message = "Creation of deployment started successfully." });

            }
            catch (Exception ex)
            {
                await AuditLogError(log, apiKey);
                // Unlike UploadUpdate, this returns the exception message to the client.
                return BadRequest(new { Message = ExceptionHandler.GetExceptionMessage(ex) });
            }
        }

        [HttpGet("threats")]
        public async Task<IActionResult> GetThreats(
            [FromQuery] string filter,
            [FromQuery] int skip = 0, [FromQuery] int limit = 100,
            [FromQuery] ThreatType threatType = ThreatType.All
            )
        {
            var isBlocked = await CheckIpIsBlockedAsync();
            if (isBlocked) return Forbid();

            var log = CreateAuditLog();
            var apiKey = GetApiKey();

            if (!CheckLimitAndSkip(skip, limit, out var message))
            {
                await AuditLogError(log, apiKey);
                return BadRequest(new { Message = message });
            }

            IQueryable<ApiThreats> query = null;
            switch (threatType)
            {
                // For All, the file and URL scan entries are projected to ApiThreats and joined
                // with Concat, which EF Core translates to a UNION ALL.
                case ThreatType.All:
                    {
                        var fileQuery = _context.FileScanLogEntries.AsNoTracking()
                            .ProjectTo<ApiThreats>(_mapper.ConfigurationProvider);

                        var urlQuery = _context.UrlScanLogEntries.AsNoTracking()
                            .ProjectTo<ApiThreats>(_mapper.ConfigurationProvider);

                        query = fileQuery.Concat(urlQuery);
                        break;
                    }
                case ThreatType.File:
                    {
                        query = _context.FileScanLogEntries.AsNoTracking()
                            .ProjectTo<ApiThreats>(_mapper.ConfigurationProvider);
                        break;
                    }
                case ThreatType.Url:
                    {
                        query = _context.UrlScanLogEntries.AsNoTracking()
                            .ProjectTo<ApiThreats>(_mapper.ConfigurationProvider);
                        break;
                    }
                // Reached for numeric enum values outside the defined members, such as
                // threatType=99 in the query string.
                default:
                    {
                        await AuditLogError(log, apiKey);
                        return BadRequest();
                    }
            }

            // ExecuteApiAsync receives the query, an identity selector and the paging values, and
            // returns the paged rows and counts used below.
            var dataTableQuery = await DataTableQuery.ExecuteApiAsync(this, query, x => x, skip, limit);

            var totalCount = (long?)dataTableQuery.TotalRowCount;
            // The raw query string is read directly: when a non-empty "filter" is present, the
            // filtered count replaces the total row count.
            if (!string.IsNullOrEmpty(Request.Query[nameof(filter)]))
            {
                totalCount = dataTableQuery.FilteredRowCount;
            }

            await AuditLogInformation(log, apiKey, "GET", "Threats");

            // As in GetDeployments, skip + limit is returned as the second value.
            return Ok(new ApiGeneralReturn(totalCount, skip + limit, dataTableQuery.PagedRows));
        }
    }
}
