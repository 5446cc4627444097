using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Installer;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using static Valvarel.RemoteAdministrator.Models.DataContracts.ValvarelApiDto;
using Valvarel.RemoteAdministrator.Models.Helpers;
using Valvarel.RemoteAdministrator.Workflow;
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class ValvarelApiController : Controller
    {
        #region ScheduledTasks

        [HttpPut("scheduledTasks/{scheduledTaskId}/start")]
        public async Task<IActionResult> SetStartScheduledTask(Guid scheduledTaskId)
        {
            // The block check runs before the audit log is created, so rejected addresses leave no
            // audit entry.
            var isIpBlocked = await CheckIpIsBlockedAsync();

            if (isIpBlocked)
            {
                return Forbid();
            }

            var auditLog = CreateAuditLog();
            var apiKey = GetApiKey();

            var scheduledTask = await _context.ScheduledTasks.FirstOrDefaultAsync(x => x.Id == scheduledTaskId);

            if (scheduledTask == null)
            {
                await AuditLogError(auditLog, apiKey);
                return NotFound(new ApiResponse<string>("Scheduled Task not found."));
            }

            // Starting only sets IsActive; the task runs at its own schedule and nothing is
            // executed immediately.
            scheduledTask.IsActive = true;

            await _context.SaveChangesAsync();

            await AuditLogInformation(auditLog, apiKey, "PUT", "ScheduledTasks");

            return Ok(new ApiResponse<string>("Task successfully started."));
        }

        [HttpPut("scheduledTasks/{scheduledTaskId}/runImmediately")]
        public async Task<IActionResult> RunImmediatelyScheduledTask(Guid scheduledTaskId)
        {
            var isIpBlocked = await CheckIpIsBlockedAsync();

            if (isIpBlocked)
            {
                return Forbid();
            }

            var auditLog = CreateAuditLog();
            var apiKey = GetApiKey();

            try
            {
                var scheduledTask = await _context.ScheduledTasks.Include(x => x.ScheduledTaskProperties)
                    .FirstOrDefaultAsync(x => x.Id == scheduledTaskId);

                // This covers both a missing task and a task whose property collection is null. An
                // empty collection passes this check, saves nothing and still reports success.
                if (scheduledTask?.ScheduledTaskProperties == null)
                {
                    await AuditLogError(auditLog, apiKey);
                    return BadRequest(new ApiResponse<string>("No properties found."));
                }

                if (scheduledTask.ScheduledTaskProperties.Any())
                {
                    // Only the first property decides the work. Update property types start a
                    // server task; every other type starts agent tasks.
                    var prop = scheduledTask.ScheduledTaskProperties.FirstOrDefault();

                    if (prop == null)
                    {
                        await AuditLogError(auditLog, apiKey);
                        return BadRequest(new ApiResponse<string>("Properties can not be empty."));
                    }

                    if (prop.ServerTaskPropertyType == ServerTaskPropertyType.UpdateApplication ||
                        prop.ServerTaskPropertyType == ServerTaskPropertyType.UpdateAndRestartApplication ||
                        prop.ServerTaskPropertyType == ServerTaskPropertyType.UpdateApplicationByVersion ||
                        prop.ServerTaskPropertyType == ServerTaskPropertyType.UpdateAndRestartApplicationByVersion)
                    {
                        // Execution is deferred by a second on the scheduler, so errors inside the
                        // task are not caught by this try block and do not reach the response.
                        WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(1),
                            async () =>
                                await ScheduledTaskStarter.CreateServerTask(prop, true));
                    }
                    else
                    {
                        WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(1),
                            async () =>
                                await ScheduledTaskStarter.CreateAgentTasks(prop, true));
                    }
                }

                // Nothing is changed on the tracked entity in this method, so this save writes
                // only changes made elsewhere on the context.
                await _context.SaveChangesAsync();

                await AuditLogInformation(auditLog, apiKey, "PUT", "ScheduledTasks");

                return Ok(new ApiResponse<string>("Scheduled task ran successfully."));
            }
            catch (Exception exception)
            {
                await AuditLogError(auditLog, apiKey);

                return BadRequest(exception.GetExceptionMessage(weltaRel.ExceptionHandler.Models.Language.English));
            }
        }

        [HttpDelete("scheduledTasks/{scheduledTaskId}")]
        public async Task<IActionResult> DeleteScheduledTask(Guid scheduledTaskId)
        {
            var isIpBlocked = await CheckIpIsBlockedAsync();

            if (isIpBlocked)
            {
                return Forbid();
            }

            var auditLog = CreateAuditLog();
            var apiKey = GetApiKey();

            var scheduledTask = await _context.ScheduledTasks.FirstOrDefaultAsync(x => x.Id == scheduledTaskId);

            if (scheduledTask == null)
            {
                await AuditLogError(auditLog, apiKey);
                return NotFound(new ApiResponse<string>("Scheduled Task not found."));
            }

            // Removing the task relies on the database or model configuration for what happens to
            // its related properties.
            _context.ScheduledTasks.Remove(scheduledTask);

            await _context.SaveChangesAsync();

            await AuditLogInformation(auditLog, apiKey, "DELETE", "ScheduledTasks");

            return Ok(new ApiResponse<string>("Task successfully deleted."));
        }

        #endregion

        #region Installers

        [HttpGet("installers")]
        public async Task<IActionResult> GetInstallers([FromQuery] bool isDownloaded, [FromQuery] int skip = 0,
            [FromQuery] int limit = 100)
        {
            var isIpBlocked = await CheckIpIsBlockedAsync();

            if (isIpBlocked)
            {
                return Forbid();
            }

            var auditLog = CreateAuditLog();
            var apiKey = GetApiKey();

            // The paging values are checked before any query runs; invalid values end the call
            // with an error audit entry.
            var isCheckSkipAndLimitSuccess = CheckLimitAndSkip(skip, limit, out var message);

            if (!isCheckSkipAndLimitSuccess)
            {
                await AuditLogError(auditLog, apiKey);

                return BadRequest(new ApiResponse<string>(message));
            }

            var installers = _context.Installers.OrderByDescending(x => x.CreationTime).AsQueryable();

            // This replaces the query built just above with a fresh one. A non-null Version marks
            // an installer as downloaded; a null Version means it is still waiting to be fetched
            // from the cloud.
            installers = isDownloaded
                ? _context.Installers.OrderByDescending(x => x.CreationTime).Where(x => x.Version != null)
                : _context.Installers.OrderByDescending(x => x.CreationTime).Where(x => x.Version == null);

            // The total is counted before paging, so it reflects every matching row, not just the
            // returned page.
            var totalCount = await installers.LongCountAsync();

            installers = installers.Skip(skip).Take(limit);

            await AuditLogInformation(auditLog, apiKey, "GET", "Installers");

            // The second value is the offset of the next page. For example, skip=100 and limit=100
            // report 200. The query is passed in unexecuted and runs when the response is
            // serialised.
            return Ok(new ApiGeneralReturn(totalCount, skip + limit, installers));
        }

        [HttpPost("installers/{installerId}/download")]
        public async Task<IActionResult> DownloadInstaller(Guid installerId)
        {
            var isIpBlocked = await CheckIpIsBlockedAsync();

            if (isIpBlocked)
            {
                return Forbid();
            }

            var auditLog = CreateAuditLog();
            var apiKey = GetApiKey();

            var installer = await _context.Installers.FirstOrDefaultAsync(x =>
                x.Id == installerId);
            if (installer == null)
            {
                await AuditLogError(auditLog, apiKey);
                return NotFound(new ApiResponse<string>("Installer not found."));
            }

            // Installer files on disk are named by the installer Id, with no extension.
            var installerPath = Path.Combine(ValvarelWebHost.OfflineInstallersPath(), installer.Id.ToString()!);

            if (!System.IO.File.Exists(installerPath))
            {
                await AuditLogError(auditLog, apiKey);

                return NotFound(new ApiResponse<string>("Path is not exist."));
            }

            string fileName;

            // Debian-based kinds all request the Zorin-style file name, Mac requests the Mac name,
            // and every other kind gets the default name.
            if (installer.ValvarelOperatingSystem is
                ValvarelOperatingSystemFlag.Debian or ValvarelOperatingSystemFlag.Ubuntu or ValvarelOperatingSystemFlag.Linux)
                fileName = InstallerModelHelper.GetInstallerFileName(installer, addMsiExtension: false, addDebExtesion: true);
            else if (installer.ValvarelOperatingSystem is ValvarelOperatingSystemFlag.MacOS)
                fileName = InstallerModelHelper.GetInstallerFileName(installer, addMsiExtension: false,
                    addPkgExtension: true);
            else fileName = InstallerModelHelper.GetInstallerFileName(installer);

            // The content type is chosen from the file-name extension, and anything that is not
            // .deb or .pkg is served as MSI.
            var contentType = fileName.EndsWith(".deb")
                ? "application/x-deb"
                : fileName.EndsWith(".pkg")
                    ? "application/x-pkg"
                    : "application/x-msi";

            // The stream is not disposed here; the FileStreamResult closes it after sending.
            // FileShare.Read lets other downloads read the same file at once.
            var fsSource = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read);

            await AuditLogInformation(auditLog, apiKey, "POST", "Installers");

            return File(fsSource, contentType, fileName);
        }

        [HttpPost("installers/{installerId}/deploy")]
        public async Task<IActionResult> DeployInstallerFromCloudById(Guid installerId)
        {
            var isIpBlocked = await CheckIpIsBlockedAsync();

            if (isIpBlocked)
            {
                return Forbid();
            }

            var auditLog = CreateAuditLog();
            var apiKey = GetApiKey();

            var installer = await _context.Installers.FirstOrDefaultAsync(x =>
                x.Id == installerId);
            if (installer == null)
            {
                await AuditLogError(auditLog, apiKey);
                return NotFound(new ApiResponse<string>("Installer not found."));
            }

            // A non-empty Version means the installer has already been downloaded, so a second
            // cloud fetch is refused.
            if (!string.IsNullOrEmpty(installer.Version))
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>("The installer already downloaded."));
            }

            // The download is only queued to start about a second later, so a 200 response means
            // the task was scheduled, not that the download succeeded.
            WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(1),
                async () => await new LansaRaInstaller().DownloadInstallerAndCreateDeployment(installerId, Guid.Empty));

            await AuditLogInformation(auditLog, apiKey, "POST", "Installers");

            return Ok(new ApiResponse<string>("Task started successfully."));
        }

        [HttpPost("installers/deploy")]
        public async Task<IActionResult> DeployInstallerFromCloudByModel([FromBody] ApiInstallerDto installerDto)
        {
            var isIpBlocked = await CheckIpIsBlockedAsync();

            if (isIpBlocked)
            {
                return Forbid();
            }

            var auditLog = CreateAuditLog();
            var apiKey = GetApiKey();

            if (installerDto == null)
            {
                await AuditLogError(auditLog, apiKey);

                return BadRequest(new ApiResponse<string>("Given information is not valid."));
            }

            // All four fields must match. If several rows match, the first one returned is used,
            // with no defined order.
            var installerQuery = _context.Installers.Where(x =>
                x.AgentType == installerDto.AgentType &&
                x.Architecture == installerDto.Architecture &&
                x.ValvarelOperatingSystem == installerDto.ValvarelOperatingSystem &&
                x.Language == installerDto.Language);

            var installer = await installerQuery.FirstOrDefaultAsync();

            if (installer == null)
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>("Installer not found."));
            }

            if (!string.IsNullOrEmpty(installer.Version))
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>("The installer already downloaded."));
            }

            WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(1),
                async () => await new LansaRaInstaller().DownloadInstallerAndCreateDeployment(installer.Id, Guid.Empty));

            await AuditLogInformation(auditLog, apiKey, "POST", "Installers");

            return Ok(new ApiResponse<string>("Task started successfully."));
        }

        [HttpGet("installers/{installerId}/checkUpdate")]
        public async Task<IActionResult> CheckInstallerUpdate(Guid installerId)
        {
            var isIpBlocked = await CheckIpIsBlockedAsync();

            if (isIpBlocked)
            {
                return Forbid();
            }

            var auditLog = CreateAuditLog();
            var apiKey = GetApiKey();

            var installer = await _context.Installers.FirstOrDefaultAsync(x =>
                x.Id == installerId);
            if (installer == null)
            {
                await AuditLogError(auditLog, apiKey);
                return NotFound(new ApiResponse<string>("Installer not found."));
            }

            // An update can only be checked for an installer that has been downloaded, which is
            // shown by a non-empty Version.
            if (string.IsNullOrEmpty(installer.Version))
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>(
                    "Cannot check update, because of there is no installed installer."));
            }

            var installerDto = _mapper.Map<InstallerDto>(installer);

            var isUpdateExist = InstallerUpdateChecker.IsUpdateExist(installerDto, null);

            if (!isUpdateExist)
            {
                await AuditLogInformation(auditLog, apiKey, "GET", "Installers");

                return Ok(new ApiResponse<string>("No update found for this installer."));
            }

            await AuditLogInformation(auditLog, apiKey, "GET", "Installers");

            return Ok(new ApiResponse<string>("There is an update for this installer."));
        }

        [HttpPut("installers/{installerId}/update")]
        public async Task<IActionResult> UpdateInstaller(Guid installerId)
        {
            var isIpBlocked = await CheckIpIsBlockedAsync();

            if (isIpBlocked)
            {
                return Forbid();
            }

            var auditLog = CreateAuditLog();
            var apiKey = GetApiKey();

            try
            {
                var installer = await _context.Installers.FirstOrDefaultAsync(x =>
                    x.Id == installerId);
                if (installer == null)
                {
                    await AuditLogError(auditLog, apiKey);
                    return NotFound(new ApiResponse<string>("Installer not found."));
                }

                if (string.IsNullOrEmpty(installer.Version))
                {
                    await AuditLogError(auditLog, apiKey);
                    return BadRequest(new ApiResponse<string>(
                        "Cannot check update, because of there is no installed installer."));
                }

                var installerDto = _mapper.Map<InstallerDto>(installer);

                var isUpdateExist = InstallerUpdateChecker.IsUpdateExist(installerDto, null);

                if (!isUpdateExist)
                {
                    await AuditLogInformation(auditLog, apiKey, "PUT", "Installers");

                    return Ok(new ApiResponse<string>("No update found for this installer."));
                }

                // The order here matters: delete the file, clear Version, save, then schedule.
                // Clearing Version marks the installer as not downloaded, so the deploy endpoints
                // accept it again. If the later download fails, the installer is left with no file
                // and a null Version.
                var installerPath = Path.GetFullPath(Path.Combine(ValvarelWebHost.OfflineInstallersPath(),
                    installer.Id.ToString()!));

                if (System.IO.File.Exists(installerPath))
                    System.IO.File.Delete(installerPath);

                installer.Version = null;

                await _context.SaveChangesAsync();

                WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(1),
                    async () => await new LansaRaInstaller().DownloadInstallerAndCreateDeployment(installer.Id, Guid.Empty));

                await AuditLogInformation(auditLog, apiKey, "PUT", "Installers");

                return Ok(new ApiResponse<string>("Task started successfully."));
            }
            catch (Exception e)
            {
                await AuditLogError(auditLog, apiKey);

                return BadRequest(new ApiResponse<string>(e.GetExceptionMessage(weltaRel.ExceptionHandler.Models.Language.English)));
            }
        }


#if OFFLINE_INSTALLER_UPLOAD_OTHER_DESIGN
        [RequestSizeLimit(2147483648)] // 2 GB
        [RequestFormLimits(MultipartBodyLengthLimit = 2147483648)]
        [HttpPost]
        [Route("installers/upload")]
        public async Task<IActionResult> UploadInstaller(IFormFile installerFile)
        {
            var isIpBlocked = await CheckIpIsBlockedAsync();

            if (isIpBlocked)
            {
                return Forbid();
            }

            var auditLog = CreateAuditLog();
            var apiKey = GetApiKey();

            if (installerFile == null)
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>(Messages.EnterToPath));
            }

            // Strips the last four characters, so "X.msi" becomes "X"; the remainder must parse as
            // an OfflineInstallerTypes name. A file name shorter than four characters throws here,
            // and the error is not caught in this method.
            var fileName = installerFile.FileName[..^4];

            if (!Enum.TryParse(fileName, out OfflineInstallerTypes fileType))
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new ApiResponse<string>(Messages.InstallerNotFound));
            }

            // The stored file is named after the parsed enum value, not the uploaded name, so each
            // installer type has exactly one slot on disk.
            var installerPath = Path.Combine(ValvarelWebHost.OfflineInstallersPath(), fileType.ToString());

            // FileMode.Create truncates any existing file for this type, so an upload always
            // replaces the previous installer of the same type.
            await using var fileStream = new FileStream(installerPath, FileMode.Create);

            // Passing RequestAborted stops the copy when the client disconnects. The file then
            // stays truncated or partly written, because nothing removes it.
            await installerFile.CopyToAsync(fileStream, HttpContext.RequestAborted);
            await fileStream.FlushAsync();

            // Agents are told only after the copy has finished, so they never see a half-written
            // file on disk.
            await TCPServer.SendToAllAgents(new NewProtItem
            {
                ProtItemType = ProtItemType.UploadingInstallerComplete,
            });

            await AuditLogInformation(auditLog, apiKey, "POST", "UploadInstaller");

            return Ok(new ApiResponse<string>(Messages.SuccessfullyDone));
        }

#endif
        #endregion Installers
    }
}
