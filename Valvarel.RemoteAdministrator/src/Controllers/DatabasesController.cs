/*
 * Exposes authenticated, rate-limited HTTP endpoints for creating, downloading, uploading,
 * restoring and deleting database backups and zipped system backups, hidden from API descriptions.
 * Each action builds an AuditLog first, resolves the current user, runs the permission check, and
 * then writes the log with Error or Information severity on each return path. Backups are tracked
 * as ServerTask rows with a ServerTaskEntry whose key links the task to its file. For database
 * backups, the DatabaseBackupId value is a GUID file name in the database backup folder. System
 * backups are found as "<task id>.zip" in the system backup folder. Uploads store a .bak file
 * under a new GUID name in the database backup folder, and Restore uses that GUID to locate it.
 */
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.RateLimiting;
using System;
using System.Linq;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Common.Core;
using System.IO;

namespace Valvarel.RemoteAdministrator.Controllers
{
    /// <summary>
    /// Every action requires an authenticated user and falls under the "default" rate limiting
    /// policy, and IgnoreApi keeps these routes out of generated API descriptions.
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public class DatabasesController : Controller
    {
        /// <summary>
        /// Injected context shared by all actions for user lookups, server task rows and audit log
        /// writes.
        /// </summary>
        private readonly ValvarelDbContext _context;

        public DatabasesController(ValvarelDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Streams the database backup recorded for server task id, using the task's
        /// DatabaseBackupId entry as the file name inside the database backup folder; a missing
        /// entry or a missing file both give 404 after an Error audit entry.
        /// </summary>
        [HttpGet]
        [Route("{id}/downloadBackup")]
        public async Task<IActionResult> DownloadBackup(Guid id)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Download,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Databases
            };

            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            // Runs before the entry lookup and before any file system access.
            UserHelper.CheckUserPermission(_context, currentUser, PageId.Undefined, PageId.Reports, auditLog);

            // Matches both the task id and the key, so an id belonging to a system backup or
            // restore task finds nothing here and gets 404.
            var serverTaskEntry = await _context.ServerTaskEntries.FirstOrDefaultAsync(x => x.ServerTaskId == id && x.Key == "DatabaseBackupId");

            if (serverTaskEntry == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return NotFound();
            }

            // Value is the GUID string stored by InstantBackup, so an entry value "<guid>"
            // resolves to "<database backup folder>/<guid>", a name with no extension.
            var fileFullPath = Path.Combine(ValvarelWebHost.GetDatabaseBackupPath(), serverTaskEntry.Value);

            if (!System.IO.File.Exists(fileFullPath))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return NotFound();
            }

            // Only the exact culture "en" selects English; "tr", "en-US" or a null user all fall
            // through to Turkish, which changes the generated download name.
            var language = currentUser?.Culture == "en" ? Language.English : Language.Turkish;

            // The served name comes from the helper with the Bak export type and does not depend
            // on the stored file name, so the client never sees the GUID.
            var fileName = ServerTaskHelper.GenerateFileName(language, ReportType.Undefined, ReportExportType.Bak, false, GraphicalReportType.Undefined, string.Empty);
            var contentType = "application/octet-stream";
            // Opened read-only with FileShare.Read so concurrent downloads of the same backup can
            // read it together; the FileStreamResult returned below disposes the stream after the
            // response body is written.
            var fsSource = new FileStream(fileFullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Logged as Information before any bytes are sent, so this entry records that the file
            // was found and opened, not that the client received it.
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = fileName;
            await _context.CreateAuditLogAsync(auditLog, currentUser);

            return File(fsSource, contentType, fileName);
        }

        /// <summary>
        /// Starts a database backup: creates a Started server task with a DatabaseBackupId entry
        /// holding a fresh GUID, saves it, then awaits the backup helper with the task id and the
        /// user's culture.
        /// </summary>
        [HttpPost("Backup")]
        public async Task<IActionResult> InstantBackup()
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Create,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Databases
            };

            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, currentUser, PageId.ServerTasks, PageId.Undefined, auditLog);
            var language = currentUser?.Culture == "en" ? Language.English : Language.Turkish;
            var fileName = ServerTaskHelper.GenerateFileName(language, ReportType.Undefined, ReportExportType.Bak, false, GraphicalReportType.Undefined, string.Empty);
            var databaseName = ValvarelWebHost.GetDatabaseName();
            var serverTask = ServerTaskHelper.CreateServerTask(fileName, ServerTaskStatus.Started, ServerTaskType.DatabaseBackup, string.Empty);
            // A null task from the helper yields 400 with an Error audit entry, and nothing is
            // saved.
            if (serverTask == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return BadRequest();
            }

            // This GUID string is the value DownloadBackup and RemoveBackup later combine with the
            // database backup folder, so it acts as the backup file's name.
            string fileId = Guid.NewGuid().ToString();

            var serverTaskEntry = ServerTaskHelper.CreateServerTaskEntry("DatabaseBackupId", fileId, ServerTaskEntryType.StringType, serverTask.Id);

            serverTask.ServerTaskEntries.Add(serverTaskEntry);

            await _context.ServerTasks.AddAsync(serverTask);
            // Saved before the helper runs, so the task and entry rows exist while the backup is
            // in progress and can be looked up by id.
            await _context.SaveChangesAsync();
            // Awaited, so the response is not sent until the helper's task completes, and any
            // exception it raises skips the Information audit entry below.
            await DatabaseHelper.Backup(databaseName, serverTask.Id, currentUser?.Culture);

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            // Details gets a fixed label here rather than the database or file name.
            auditLog.Details = "LansaRaSecurityCenter";
            await _context.CreateAuditLogAsync(auditLog, currentUser);

            return Ok();
        }

        /// <summary>
        /// Same flow as InstantBackup, but for a zipped system backup: it uses a SystemBackupId
        /// entry and passes a culture-dependent archive name to the helper.
        /// </summary>
        [HttpPost("SystemBackup")]
        public async Task<IActionResult> SystemBackup()
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Create,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.SystemBackup
            };

            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, currentUser, PageId.ServerTasks, PageId.Undefined, auditLog);

            var language = currentUser?.Culture == "en" ? Language.English : Language.Turkish;

            var fileName = ServerTaskHelper.GenerateFileName(language, ReportType.Undefined, ReportExportType.Zip, false, GraphicalReportType.Undefined, string.Empty);

            // As with the language choice, only "en" picks the English archive name; this name
            // also goes into the audit Details.
            var backupName = currentUser?.Culture == "en" ? "SystemBackup.zip" : "SistemYedegi.zip";

            var serverTask = ServerTaskHelper.CreateServerTask(fileName, ServerTaskStatus.Started, ServerTaskType.SystemBackup, string.Empty);
            if (serverTask == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return BadRequest();
            }

            // DownloadSystemBackup and RemoveSystemBackup only check that an entry with this key
            // exists for the task; they locate the archive by task id, not by this value.
            string fileId = Guid.NewGuid().ToString();
            var serverTaskEntry = ServerTaskHelper.CreateServerTaskEntry("SystemBackupId", fileId, ServerTaskEntryType.StringType, serverTask.Id);

            serverTask.ServerTaskEntries.Add(serverTaskEntry);

            await _context.ServerTasks.AddAsync(serverTask);
            await _context.SaveChangesAsync();
            await DatabaseHelper.SystemBackup(backupName, serverTask.Id, currentUser?.Culture);

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = backupName;
            await _context.CreateAuditLogAsync(auditLog, currentUser);

            return Ok();
        }
        /// <summary>
        /// Serves "&lt;task id&gt;.zip" from the system backup folder once a SystemBackupId entry
        /// exists for that task; if the entry or the file is missing, it returns 404 with an Error
        /// audit entry.
        /// </summary>
        [HttpGet]
        [Route("{id}/DownloadSystemBackup")]
        public async Task<IActionResult> DownloadSystemBackup(Guid id)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Download,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.SystemBackup
            };

            var currentUser = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, currentUser, PageId.Undefined, PageId.Reports, auditLog);

            var serverTaskEntry = await _context.ServerTaskEntries.FirstOrDefaultAsync(x => x.ServerTaskId == id && x.Key == "SystemBackupId");

            if (serverTaskEntry == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return NotFound();
            }

            // ServerTaskId equals the route id here because the query matched on it, so the path
            // is "<system backup folder>/<id>.zip".
            var fileFullPath = Path.Combine(ValvarelWebHost.GetSystemBackupPath(), serverTaskEntry.ServerTaskId + ".zip");

            if (!System.IO.File.Exists(fileFullPath))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return NotFound();
            }

            var language = currentUser?.Culture == "en" ? Language.English : Language.Turkish;

            var fileName = ServerTaskHelper.GenerateFileName(language, ReportType.Undefined, ReportExportType.Zip, false, GraphicalReportType.Undefined, string.Empty);
            var contentType = "application/octet-stream";
            // As in DownloadBackup, the returned result disposes this shared-read stream after
            // writing it.
            var fsSource = new FileStream(fileFullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = fileName;
            await _context.CreateAuditLogAsync(auditLog, currentUser);

            return File(fsSource, contentType, fileName);
        }
        /// <summary>
        /// Raises both the request body limit and the multipart body limit to 1,099,511,627,776
        /// bytes (2^40, or 1 TiB), replacing the framework's much smaller defaults for this action
        /// only.
        /// </summary>
        [RequestSizeLimit(1099511627776)]
        [RequestFormLimits(MultipartBodyLengthLimit = 1099511627776)]
        [HttpPost]
        [Route("Upload")]
        public async Task<IActionResult> UploadFile()
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Upload,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Databases
            };

            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, currentUser, PageId.ServerTasks, PageId.Undefined, auditLog);
            // Only the first uploaded file is used; any further files in the form are ignored.
            var file = Request.Form.Files.Any() ? Request.Form.Files[0] : null;
            if (file == null || file.Length <= 0)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return BadRequest(UploadErrorType.Empty);
            }

            // Checks only the client-supplied name, case-sensitively: "db.bak" passes, while
            // "db.BAK" or "db.bak.zip" is rejected as CorruptedFile; the file contents are not
            // inspected.
            if (!file.FileName.EndsWith(".bak"))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return BadRequest(UploadErrorType.CorruptedFile);
            }

            // The stored file gets a new GUID name with no extension in the database backup
            // folder, which is the same folder and naming that Restore uses to look up fileId.
            var restorationFileId = Guid.NewGuid();
            var filePath = ValvarelWebHost.GetDatabaseBackupPath();
            var fullPath = Path.Combine(filePath, restorationFileId.ToString());

            // FileMode.Create overwrites an existing file of the same name, and the using block
            // closes the stream before the id is returned.
            using (var st = new FileStream(fullPath, FileMode.Create))
                file.CopyTo(st);

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = file.FileName;
            await _context.CreateAuditLogAsync(auditLog, currentUser);

            // The client passes this GUID to Restore/{fileId}.
            return Ok(restorationFileId);
        }


        /// <summary>
        /// Restores the database from a previously uploaded file named by fileId: it reloads the
        /// user with tokens for a second check, verifies the file exists, records a DatabaseRestore
        /// task, calls the restore helper, then marks the task Finished.
        /// </summary>
        [HttpPost("Restore/{fileId}")]
        public async Task<IActionResult> Restore(Guid fileId)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Restore,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Databases
            };

            var currentUser = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, currentUser, PageId.ServerTasks, PageId.Undefined, auditLog);

            // Reloads the user with UserTokens included so CheckUser receives a user with its
            // tokens loaded; this replaces the instance returned above.
            currentUser = await _context.Users.Include(x => x.UserTokens).FirstOrDefaultAsync(x => x.Id == currentUser.Id);

            UserHelper.CheckUser(_context, currentUser, auditLog);


            var filePath = ValvarelWebHost.GetDatabaseBackupPath();
            // fileId is a Guid, so its string form holds no path separators and the combined path
            // names a single file directly inside the backup folder.
            var fullPath = Path.Combine(filePath, fileId.ToString());

            if (!System.IO.File.Exists(fullPath))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                // Returns 400 with a "fileNotFound" body, unlike the download actions, which
                // return 404.
                return BadRequest("fileNotFound");
            }

            var databaseName = ValvarelWebHost.GetDatabaseName();
            // A separate lookup whose culture chooses the task name; only "en" gives the English
            // name.
            var user = await this.FindAuthenticatedUserAsync(_context);
            var serverTaskName = user?.Culture == "en" ? "Restore Database From Backup" : "Veritabanını Yedekten Geri Yükleme";
            var serverTask = ServerTaskHelper.CreateServerTask(serverTaskName, ServerTaskStatus.Waiting, ServerTaskType.DatabaseRestore, string.Empty);
            if (serverTask == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return BadRequest();
            }

            // Despite the variable name, this is a fresh GUID rather than a path; RemoveBackup
            // combines it with the backup folder, finds no file there, and so only deletes the
            // task row.
            string fileFullPath = Guid.NewGuid().ToString();

            var serverTaskEntry = ServerTaskHelper.CreateServerTaskEntry("DatabaseRestoreId", fileFullPath, ServerTaskEntryType.StringType, serverTask.Id);

            serverTask.ServerTaskEntries.Add(serverTaskEntry);

            await _context.ServerTasks.AddAsync(serverTask);
            await _context.SaveChangesAsync();

            // The call's result is neither awaited nor checked, so the lines below run as soon as
            // it returns.
            DatabaseHelper.Restore(databaseName, fullPath, serverTask, currentUser, currentUser?.Culture);

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = databaseName;
            await _context.CreateAuditLogAsync(auditLog, currentUser);
            // The task is created as Waiting and set to Finished here, in a second save made after
            // the Information audit entry.
            serverTask.Status = ServerTaskStatus.Finished;
            await _context.SaveChangesAsync();

            return Ok();
        }

        /// <summary>
        /// Deletes a database backup or restore task: finds an entry keyed DatabaseBackupId or
        /// DatabaseRestoreId for the id, loads the task with its entries, deletes the named file if
        /// present, then removes the task.
        /// </summary>
        [HttpDelete("{id}/RemoveBackup")]
        public async Task<IActionResult> RemoveBackup(Guid id)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Delete,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Databases
            };

            var currentUser = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, currentUser, PageId.Reports, PageId.Undefined, auditLog);

            // Unlike the download actions, a missing entry here gives 400 rather than 404.
            var serverTaskEntry = await _context.ServerTaskEntries.FirstOrDefaultAsync(x => x.ServerTaskId == id && (x.Key == "DatabaseBackupId" || x.Key == "DatabaseRestoreId"));

            if (serverTaskEntry == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return BadRequest();
            }

            // Loads the entries along with the task so they are tracked when the task is removed.
            var serverTask = await _context.ServerTasks.Include(x => x.ServerTaskEntries).FirstOrDefaultAsync(x => x.Id == serverTaskEntry.ServerTaskId);

            if (serverTask == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return BadRequest();
            }

            var fileFullPath = Path.Combine(ValvarelWebHost.GetDatabaseBackupPath(), serverTaskEntry.Value);

            // A missing file is not treated as an error; the task row is still removed, so records
            // whose file is already gone can be cleared.
            if (System.IO.File.Exists(fileFullPath))
            {
                System.IO.File.Delete(fileFullPath);
            }

            _context.ServerTasks.Remove(serverTask);
            await _context.SaveChangesAsync();
            // The task's Name is still readable from the in-memory object after the removal has
            // been saved.
            auditLog.Details = serverTask.Name;
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            await _context.CreateAuditLogAsync(auditLog, currentUser);

            return Ok();
        }

        /// <summary>
        /// Same flow as RemoveBackup, but for SystemBackupId or SystemRestoreId entries, with the
        /// archive located by task id instead of by the entry value.
        /// </summary>
        [HttpDelete("{id}/RemoveSystemBackup")]
        public async Task<IActionResult> RemoveSystemBackup(Guid id)
        {

            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Delete,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.SystemBackup
            };

            var currentUser = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, currentUser, PageId.Reports, PageId.Undefined, auditLog);

            var serverTaskEntry = await _context.ServerTaskEntries.FirstOrDefaultAsync(x => x.ServerTaskId == id && (x.Key == "SystemBackupId" || x.Key == "SystemRestoreId"));

            if (serverTaskEntry == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return BadRequest();
            }

            var serverTask = await _context.ServerTasks.Include(x => x.ServerTaskEntries).FirstOrDefaultAsync(x => x.Id == serverTaskEntry.ServerTaskId);

            if (serverTask == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return BadRequest();
            }

            // The file DownloadSystemBackup serves: "<task id>.zip" in the system backup folder.
            var fileFullPath = Path.Combine(ValvarelWebHost.GetSystemBackupPath(), serverTaskEntry.ServerTaskId + ".zip");

            // As in RemoveBackup, a missing archive does not stop the task from being removed.
            if (System.IO.File.Exists(fileFullPath))
            {
                System.IO.File.Delete(fileFullPath);
            }

            _context.ServerTasks.Remove(serverTask);
            await _context.SaveChangesAsync();
            auditLog.Details = serverTask.Name;
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            await _context.CreateAuditLogAsync(auditLog, currentUser);

            return Ok();
        }
    }
}
