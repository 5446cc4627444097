/*
 * HTTP endpoints that stream saved report and quarantine files to signed-in users, take status and
 * error callbacks from anonymous callers about server tasks, delete tasks, and queue mailed
 * reports. The download and mail actions each follow the same sequence: build an AuditLog, resolve
 * the user, check page permission, do the work, then record the audit entry. The anonymous
 * callbacks find a ServerTask by id, adjust its Status, ErrorMessage and a
 * "ServerTaskEntryException" entry, and save through the shared _context. Report generation itself
 * is handed to TaskHelper.
 */
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class TasksController : Controller
    {
        /// <summary>
        /// Streams the report file whose name is stored on the ServerTask. It returns NotFound when
        /// the task row or the file on disk is missing, and writes a Warning audit entry in both
        /// cases.
        /// </summary>
        [HttpGet]
        [Route("{id}/downloadReport")]
        public async Task<IActionResult> DownloadReport(Guid id)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Download,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Reports
            };
            var user = await this.FindAuthenticatedUserAsync(_context);
            #region Permission Check
            UserHelper.CheckUserPermission(_context, user, PageId.Tasks, PageId.Undefined, auditLog);
            #endregion

            var serverTask = await _context.ServerTasks.FirstOrDefaultAsync(x => x.Id == id);
            if (serverTask == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }
            // The task's Name is both the file name under the reports folder and the name offered
            // to the browser.
            var savedPath = Path.Combine(ValvarelWebHost.GetReportsPathUnderAppData(), serverTask.Name);

            if (!System.IO.File.Exists(savedPath))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            var contentType = string.Empty;
            var provider = new FileExtensionContentTypeProvider();
            // The type is inferred from the file extension. For example, a name ending in ".pdf"
            // maps to "application/pdf", while an extension the provider doesn't know falls back
            // to a generic binary type.
            if (provider.TryGetContentType(serverTask.Name, out var _contentType))
            {
                contentType = _contentType;
            }
            else
            {
                contentType = "application/octet-stream";
            }

            HttpContext.Response.ContentType = contentType;
            // Browsers hide Content-Disposition from cross-origin script unless it is exposed.
            // That header carries FileDownloadName, so without this line a client script could not
            // read the suggested file name.
            HttpContext.Response.Headers.Add("Access-Control-Expose-Headers", "Content-Disposition");

            // Not disposed here, because FileStreamResult closes the stream after writing the
            // response. FileShare.Read lets other readers open the file at the same time.
            var fileStream = new FileStream(savedPath, FileMode.Open, FileAccess.Read, FileShare.Read);

            var result = new FileStreamResult(fileStream, contentType)
            {
                FileDownloadName = serverTask.Name
            };

            // The success entry is written before the result is returned, so it records that the
            // download was started, not that it finished.
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = serverTask.Name;
            await _context.CreateAuditLogAsync(auditLog, user);

            return result;
        }

        /// <summary>
        /// Returns a zipped quarantine file. Its location is built from the deviceName, agentId and
        /// uniqueId query values as root/"deviceName.agentId"/uniqueId.
        /// </summary>
        [HttpGet]
        [Route("downloadQuarantineFile")]
        public async Task<IActionResult> DownloadQuarantineFile()
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Download,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Device
            };
            var user = await this.FindAuthenticatedUserAsync(_context);
            #region Permission Check
            UserHelper.CheckUserPermission(_context, user, PageId.Devices, PageId.Quarantine, auditLog);
            #endregion

            var deviceName = Request.Query["deviceName"].ToString();
            var agentId = Request.Query["agentId"].ToString();
            var uniqueId = Request.Query["uniqueId"].ToString();

            // Missing query values become empty strings. For example, deviceName "PC1" and agentId
            // "7" give the folder "PC1.7".
            var clientQuarantineFilePath = Path.Combine(ValvarelWebHost.ClientQuarantineFilesPath(), $"{deviceName}.{agentId}");
            var path = Path.Combine(clientQuarantineFilePath, uniqueId);

            // A trailing separator is added to the root so that the prefix test below matches only
            // the root folder itself. Without it, a sibling folder whose name merely starts with
            // the root's name would also pass.
            var quarantineRootPath = Path.GetFullPath(ValvarelWebHost.ClientQuarantineFilesPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments. A uniqueId such as "..\..\x", or a rooted path,
            // which Path.Combine returns unchanged, ends up outside the root and is answered with
            // NotFound. The comparison ignores case.
            var isInsideQuarantine = Path.GetFullPath(path).StartsWith(quarantineRootPath, StringComparison.OrdinalIgnoreCase);

            if (!isInsideQuarantine || !System.IO.File.Exists(path))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            HttpContext.Response.ContentType = "application/x-zip-compressed";
            HttpContext.Response.Headers.Add("Access-Control-Expose-Headers", "Content-Disposition");

            var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

            // The file is always sent as a zip named after uniqueId, whatever its stored form.
            var result = new FileStreamResult(fileStream, "application/x-zip-compressed")
            {
                FileDownloadName = $"{uniqueId}.zip"
            };

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = $"{uniqueId}.zip";
            await _context.CreateAuditLogAsync(auditLog, user);

            return result;
        }

        /// <summary>
        /// Anonymous callback that reports a task's exit code. An empty error or "0" means success
        /// and sets Finished; any other value sets Failed and is stored in ErrorMessage as given.
        /// </summary>
        [HttpPost]
        [Route("{serverTaskId}/{error}/setServerTaskErrorCode")]
        [AllowAnonymous]
        public async Task<IActionResult> SetServerTaskErrorCode(Guid serverTaskId, string error)
        {
            var serverTask = await _context.ServerTasks.FirstOrDefaultAsync(x => x.Id == serverTaskId);
            
            if (serverTask == null)
            {
                return NotFound();
            }

            // There is at most one exception entry per task here: it is looked up by key and task
            // id and reused when present.
            var exception = await _context.ServerTaskEntries.FirstOrDefaultAsync(x => x.Key == "ServerTaskEntryException" && x.ServerTaskId == serverTask.Id);
            if (exception == null)
            {
                // On success with no existing entry, the method finishes early and no empty
                // exception entry is created.
                if (string.IsNullOrEmpty(error) || error == "0")
                {
                    serverTask.Status = ServerTaskStatus.Finished;

                    await _context.SaveChangesAsync();

                    return Ok(true);
                }

                // A new entry starts with a null value, so the failure branch below always writes
                // "Error = <code>" into it.
                exception = ServerTaskHelper.CreateServerTaskEntry("ServerTaskEntryException", null, ServerTaskEntryType.StringType, serverTaskId);
                _context.ServerTaskEntries.Add(exception);
            }

            var exceptionValue = exception.Value;
            // On success an existing entry is cleared rather than removed.
            if (string.IsNullOrEmpty(error) || error == "0")
            {
                exceptionValue = string.Empty;
            }
            else
            {
                if (string.IsNullOrEmpty(exceptionValue))
                {
                    exceptionValue = $"Error = {error}";
                }
                else
                {
                    // Any text before the first colon is kept as a prefix. For example, "Scan:
                    // Error = 5" with error "7" splits into "Scan" and " Error = 5" and becomes
                    // "Scan: Error = 7". A value with no colon, such as "Timeout", becomes "Error
                    // = 7".
                    var split = exceptionValue.Split(':');
                    exceptionValue = split.Length > 1 ? $"{split[0]}: Error = {error}" : $"Error = {error}";
                }
            }

            exception.Value = exceptionValue;
            // Uses the same success test as above, so a "0" code sets Finished even though
            // ErrorMessage is still set to "0".
            serverTask.Status = string.IsNullOrEmpty(error) || error == "0" ? ServerTaskStatus.Finished : ServerTaskStatus.Failed;
            serverTask.ErrorMessage = error;

            await _context.SaveChangesAsync();

            return Ok(true);
        }

        /// <summary>
        /// The literal "ProductNotInstalled" segment takes routing precedence over the {error}
        /// parameter of the general route, so that value lands here. The task is always marked
        /// Failed, with a fixed message.
        /// </summary>
        [HttpPost]
        [Route("{serverTaskId}/ProductNotInstalled/setServerTaskErrorCode")]
        [AllowAnonymous]
        public async Task<IActionResult> SetServerTaskErrorCodeProductNotInstalled(Guid serverTaskId)
        {
            var serverTask = await _context.ServerTasks.FirstOrDefaultAsync(x => x.Id == serverTaskId);
            
            if (serverTask == null)
            {
                return NotFound();
            }

            var exception = await _context.ServerTaskEntries.FirstOrDefaultAsync(x => x.Key == "ServerTaskEntryException" && x.ServerTaskId == serverTask.Id);
            if (exception == null)
            {
                exception = ServerTaskHelper.CreateServerTaskEntry("ServerTaskEntryException", null, ServerTaskEntryType.StringType, serverTaskId);
                _context.ServerTaskEntries.Add(exception);
            }

            // Unlike the general callback, ErrorMessage here receives the full "Error = ..." text
            // rather than a bare code, and any earlier exception text is overwritten.
            var exceptionValue = "Error = Product can't be installed";
            exception.Value = exceptionValue;

            serverTask.Status = ServerTaskStatus.Failed;
            serverTask.ErrorMessage = exceptionValue;

            await _context.SaveChangesAsync();

            return Ok(true);
        }

        /// <summary>
        /// Anonymous callback that passes a computer's details to RemoteInstallerWithIp, keyed by
        /// task id. Nothing is written to the database here.
        /// </summary>
        [HttpPost]
        [Route("{serverTaskId}/getClientInformation")]
        [AllowAnonymous]
        public async Task<IActionResult> GetClientInformation(Guid serverTaskId, [FromBody] Computer computer)
        {
            var auditLog = new AuditLog
            {
                HostAddress = this.GetRemoteIpAddressInt()
            };

            if (!ModelState.IsValid)
            {
                // No user is resolved on this path, so the audit log goes to the input handler
                // with only the caller's address.
                return await _inputControlHelper.HandleAsync(ModelState, auditLog);
            }

            RemoteInstallerWithIp.AddNewComputer(serverTaskId, computer);

            return Ok(true);
        }

        [HttpPost]
        [Route("{serverTaskId}/remoteInstallationTaskError")]
        [AllowAnonymous]
        public async Task<IActionResult> RemoteInstallationTaskError(Guid serverTaskId, [FromBody] string error)
        {
            // An empty task id is accepted and skipped, and Ok(true) is still returned.
            if (serverTaskId != Guid.Empty)
            {
                var serverTask = await _context.ServerTasks.FirstOrDefaultAsync(x => x.Id == serverTaskId);
                if (serverTask == null)
                {
                    return NotFound();
                }

                serverTask.Status = ServerTaskStatus.Failed;
                serverTask.ErrorMessage = error;

                // An empty error still marks the task Failed but adds no entry. Each non-empty
                // call adds a new exception entry rather than updating an existing one.
                if (!string.IsNullOrEmpty(error))
                {
                    var exception = ServerTaskHelper.CreateServerTaskEntry("ServerTaskEntryException", error, ServerTaskEntryType.StringType, serverTaskId);
                    _context.ServerTaskEntries.Add(exception);
                }

                await _context.SaveChangesAsync();
            }
            return Ok(true);
        }

        /// <summary>
        /// Deletes a task together with its entries.
        /// </summary>
        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(Guid id)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            #region Permission Check
            UserHelper.CheckUserPermission(_context, user, PageId.Tasks, PageId.Undefined);
            #endregion

            // A non-empty Message from the admin check ends the request with that message as
            // BadRequest, before the task is looked up.
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }

            var task = await _context.ServerTasks.FirstOrDefaultAsync(x => x.Id == id);
            if (task == null)
            {
                return NotFound();
            }

            // Admins and permitted users may delete any task. Everyone else may delete only tasks
            // whose CreatedByUserId is their own id.
            if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
            {
                if (task.CreatedByUserId != user.Id)
                {
                    return Forbid();
                }
            }

            // Entries are removed explicitly and saved in the same SaveChangesAsync call as the
            // task.
            _context.ServerTasks.RemoveRange(task);
            foreach (var entry in task.ServerTaskEntries)
            {
                _context.ServerTaskEntries.Remove(entry);
            }
            await _context.SaveChangesAsync();

            return CreatedAtRoute("GetById", new { id = task.Id }, new { id = task.Id });
        }

        /// <summary>
        /// Queues one report of the given type for mailing. It requires a "MailInformation" setting
        /// to exist, though its value is not read here.
        /// </summary>
        [HttpPost]
        [Route("{reportType}/sendMailWithReport")]
        public async Task<IActionResult> SendMailWithReport(ReportType reportType, [FromBody] CustomReportDto customReportDto)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Create,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Reports
            };

            // A second audit entry, of type BackgroundTask, is written alongside the Create entry.
            // Both carry the task's Name.
            var auditLogMail = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.BackgroundTask,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Reports
            };

            var user = await this.FindAuthenticatedUserAsync(_context);
            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            }
            #region Permission Check
            UserHelper.CheckUserPermission(_context, user, PageId.Reports, PageId.Undefined);
            #endregion

            var setting = _context.Settings.FirstOrDefault(x => x.Key == "MailInformation");
            if (setting == null)
            {
                return NotFound("missingMailInformation");
            }

            // A null group list becomes empty, so the Any() calls below don't throw.
            customReportDto.SelectedGroups ??= new List<Guid>();
            await UserHelper.CheckUserPermittedGroupAsync(_context, user, null, customReportDto?.SelectedGroups);

            // Whether any groups were chosen is passed on to shape the created ServerTask.
            ServerTask serverTask = await TaskHelper.GetServerTaskValue(_context, user, reportType, customReportDto.SelectedGroups.Any(), customReportDto.ReportExportType);

            var reportCreation = new ReportCreation(serverTask, reportType, customReportDto);

            // With no groups chosen, a user limited to permitted groups gets exactly those. For
            // example, permitted groups A and B with an empty selection give GroupIds [A, B]. A
            // user with no permitted groups keeps the empty selection.
            if (!customReportDto.SelectedGroups.Any() && user.PermittedGroups.Any())
            {
                reportCreation.GroupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
            }
            else
            {
                reportCreation.GroupIds = customReportDto.SelectedGroups;
            }

            await TaskHelper.CreateReport(reportCreation, user);


            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = serverTask.Name;
            await _context.CreateAuditLogAsync(auditLog, user);

            auditLogMail.AuditLogSeverity = AuditLogSeverity.Information;
            auditLogMail.Details = serverTask.Name;
            await _context.CreateAuditLogAsync(auditLogMail, user);

            return Ok(true);
        }

        /// <summary>
        /// Mailed custom report that combines several report types under one ServerTask of type
        /// Custom. One ReportCreation is built per entry in ReportTypes.
        /// </summary>
        [HttpPost]
        [Route("sendMailWithReport")]
        public async Task<IActionResult> SendMailWithReport([FromBody] CustomReportDto customReportDto)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.BackgroundTask,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Reports
            };

            var auditLogMail = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.BackgroundTask,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Reports
            };

            var user = await this.FindAuthenticatedUserAsync(_context);
            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            }
            #region Permission Check
            UserHelper.CheckUserPermission(_context, user, PageId.Reports, PageId.Undefined);
            #endregion

            var setting = _context.Settings.FirstOrDefault(x => x.Key == "MailInformation");
            if (setting == null)
            {
                return NotFound("missingMailInformation");
            }

            customReportDto.SelectedGroups ??= new List<Guid>();
            await UserHelper.CheckUserPermittedGroupAsync(_context, user, null, customReportDto?.SelectedGroups);

            ServerTask serverTask = await TaskHelper.GetServerTaskValue(_context, user, ReportType.Custom, customReportDto.SelectedGroups.Any(), customReportDto.ReportExportType);

            // Every requested type starts as Waiting. The same list is passed to each
            // ReportCreation, so every call sees the statuses of all the types.
            var customReports = new List<CustomReport>();
            customReportDto.ReportTypes.ForEach(x => customReports.Add(new CustomReport(){ReportType = x, Status = ServerTaskStatus.Waiting }));

            foreach (var reportType in customReportDto.ReportTypes)
            {
                // The lookup is by report type, so if a type is listed twice, both iterations find
                // and update the same entry.
                var customReport = customReports.FirstOrDefault(x => x.ReportType == reportType);
                if (customReport != null)
                {
                    // A type is switched to Started just before its report is created. The
                    // remaining types are still Waiting at that point.
                    customReport.Status = ServerTaskStatus.Started;

                    var reportCreation = new ReportCreation(serverTask, reportType, customReportDto, customReports: customReports);


                    // Uses the same group scoping as the single-type overload, recomputed for each
                    // report type.
                    if (!customReportDto.SelectedGroups.Any() && user.PermittedGroups.Any())
                    {
                        reportCreation.GroupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
                    }
                    else
                    {
                        reportCreation.GroupIds = customReportDto.SelectedGroups;
                    }

                    await TaskHelper.CreateReport(reportCreation, user);
                }
            }


            // Both audit entries are written only after every report type has been handed to
            // TaskHelper.
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = serverTask.Name;
            await _context.CreateAuditLogAsync(auditLog, user);

            auditLogMail.AuditLogSeverity = AuditLogSeverity.Information;
            auditLogMail.Details = serverTask.Name;
            await _context.CreateAuditLogAsync(auditLogMail, user);

            return Ok(true);
        }
    }
}
