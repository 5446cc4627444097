/*
 * Administration API endpoints for database backup and restore, and for listing and creating
 * scheduled agent tasks. Each endpoint first rejects blocked IPs and creates an audit log. Every
 * early failure in the backup, restore and agent-task endpoints writes an audit error and returns
 * BadRequest. Backup and restore record a ServerTask with one Id entry in the database before
 * handing the work to DatabaseHelper. Backup runs from a delayed job after the response. Agent
 * scheduling checks the body's keys with CheckValuesByType, fills a task and property through
 * ScheduledTaskHelper, and saves the task before the copied property.
 */
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using static Valvarel.RemoteAdministrator.Models.DataContracts.ValvarelApiDto;
using Valvarel.RemoteAdministrator.Workflow;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using weltaRel.ExceptionHandler;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class ValvarelApiController : Controller
    {
        /// <summary>
        /// Queues a database backup as a ServerTask in the Waiting state and returns the mapped
        /// task at once. The backup itself runs about five seconds later through
        /// WorkflowTaskScheduler.
        /// </summary>
        [HttpPost("serverTasks/databaseBackup")]
        public async Task<IActionResult> DatabaseBackup()
        {
            if (await CheckIpIsBlockedAsync())
                return Forbid();

            var auditLog = CreateAuditLog();
            ApiKeyDto apiKey = await GetApiKeyDto();

            Guid? userIdOfApiKeyCreator = apiKey.CreatedByUserId;
            // CreatedByUserId is a Guid?, so a null id does not equal Guid.Empty. Only an explicit
            // empty id is rejected here.
            if (userIdOfApiKeyCreator == Guid.Empty)
                return BadRequest(new { result = "API Key not found." });

            // The task name comes from GenerateFileName called with fixed arguments, so it never
            // depends on the request.
            string serverTaskEntryValue = ServerTaskHelper.GenerateFileName(Models.Language.English, ReportType.ServiceAccountInformation, ReportExportType.WithHtml, false, GraphicalReportType.GeneralUsage, string.Empty);

            // The database name is read before the delayed job is scheduled and is captured by its
            // lambda.
            string databaseName = ValvarelWebHost.GetDatabaseName();

            ServerTask? serverTask = ServerTaskHelper.CreateServerTask(serverTaskEntryValue, ServerTaskStatus.Waiting,
                ServerTaskType.DatabaseBackup, string.Empty, userIdOfApiKeyCreator);

            if (serverTask == null)
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest(new { result = "Server Task not found" });
            }

            // A fresh GUID gives the DatabaseBackupId entry a unique value for each request.
            string entryValue = Guid.NewGuid().ToString();
            var serverTaskEntry = ServerTaskHelper.CreateServerTaskEntry("DatabaseBackupId", entryValue, ServerTaskEntryType.Id, serverTask.Id);

            serverTask.ServerTaskEntries.Add(serverTaskEntry);
            await _context.ServerTasks.AddAsync(serverTask);
            // The task and its entry are saved before scheduling, so the row with serverTask.Id
            // already exists when the delayed backup runs.
            await _context.SaveChangesAsync();

            // The lambda captures serverTask and databaseName. The request does not await the
            // backup, so its failures do not reach this response.
            WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(5), async () =>
            {
                await DatabaseHelper.Backup(databaseName, serverTask.Id);
            });

            ApiServerTask serverTaskDto = _mapper.Map<ApiServerTask>(serverTask);

            await AuditLogInformation(auditLog, apiKey.Key, "POST", $"ServerTasks");

            return Ok(new { result = serverTaskDto });
        }

        /// <summary>
        /// 1099511627776 is 1024^4 bytes (1 TiB), raising both the request and multipart body
        /// limits so large .bak uploads are not cut off.
        /// </summary>
        [RequestSizeLimit(1099511627776), RequestFormLimits(MultipartBodyLengthLimit = 1099511627776)]
        [HttpPost("serverTasks/databaseRestore")]
        public async Task<IActionResult> DatabaseRestore(IFormFile licenseForm)
        {
            // Restores the database from an uploaded .bak file, which is first stored in the
            // backup directory under a new GUID name.
            if (await CheckIpIsBlockedAsync())
                return Forbid();

            var auditLog = CreateAuditLog();
            ApiKeyDto apiKey = await GetApiKeyDto();

            Guid? userIdOfApiKeyCreator = apiKey.CreatedByUserId;
            if (userIdOfApiKeyCreator == Guid.Empty)
                return BadRequest(new { result = "API Key not found." });

            try
            {
                if (licenseForm == null || licenseForm.Length <= 0)
                {
                    await AuditLogError(auditLog, apiKey.Key);
                    return BadRequest(new { result = "File is empty." });
                }

                // The extension check ignores case, so "DATA.BAK" passes. Only the name is
                // checked, not the content.
                if (!licenseForm.FileName.ToLowerInvariant().EndsWith(".bak"))
                {
                    await AuditLogError(auditLog, apiKey.Key);
                    return BadRequest(new { result = "Type is incompatible." });
                }

                // The file on disk gets a new GUID with no extension, so the client's file name
                // never reaches the path and two uploads cannot share a file.
                string tempFileName = Guid.NewGuid().ToString();
                string backupDirectory = ValvarelWebHost.GetDatabaseBackupPath();
                // Dosyanın tam yolunu ayarla
                string fullPath = Path.Combine(backupDirectory, tempFileName);

                // Dosyayı belirlenen dizine kaydet
                await using (var stream = new FileStream(fullPath, FileMode.Create))
                {
                    await licenseForm.CopyToAsync(stream);
                }
                // Confirms that the copy above actually left a file at fullPath before any task is
                // recorded.
                if (!System.IO.File.Exists(fullPath))
                {
                    await AuditLogError(auditLog, apiKey.Key);
                    return BadRequest(new { result = "File not found." });
                }

                string databaseName = ValvarelWebHost.GetDatabaseName();

                // Unlike the backup, this task is created in the Started state.
                Models.ServerTask? serverTask = ServerTaskHelper.CreateServerTask("Restore Database From Backup", ServerTaskStatus.Started,
                        ServerTaskType.DatabaseRestore, string.Empty, userIdOfApiKeyCreator);

                if (serverTask == null)
                {
                    await AuditLogError(auditLog, apiKey.Key);
                    return BadRequest(new { result = "Can not create the server task." });
                }

                string serverTaskEntryValue = Guid.NewGuid().ToString();
                var serverTaskEntry = ServerTaskHelper.CreateServerTaskEntry("DatabaseRestoreId", serverTaskEntryValue,
                    ServerTaskEntryType.Id, serverTask.Id);

                serverTask.ServerTaskEntries.Add(serverTaskEntry);

                await _context.ServerTasks.AddAsync(serverTask);
                // The task is saved before DatabaseHelper.Restore receives it, so the restore
                // works with a task that already exists in the database.
                await _context.SaveChangesAsync();

                DatabaseHelper.Restore(databaseName, fullPath, serverTask);

                await AuditLogInformation(auditLog, apiKey.Key, "POST", $"ServerTasks");
                // The response only reports that the restore was started. Its outcome is not part
                // of this reply.
                return Ok(new { result = $"Restore started successfully." });
            }
            catch (Exception ex)
            {
                await AuditLogError(auditLog, apiKey.Key);
                // Any exception from the upload, the task creation or the restore call is audited
                // and returned as a message produced by ExceptionHandler in Turkish.
                return BadRequest(new { result = ExceptionHandler.GetExceptionMessage(ex, weltaRel.ExceptionHandler.Models.Language.Turkish) });
            }
        }

        /// <summary>
        /// Returns one page of scheduled tasks. The page is chosen by skip and limit and filtered
        /// through DataTableQuery, then projected to ApiScheduledTask.
        /// </summary>
        [HttpGet("scheduledTasks")]
        public async Task<IActionResult> GetScheduledTasks([FromQuery] string filter, [FromQuery] int skip = 0, [FromQuery] int limit = 100)
        {
            if (await CheckIpIsBlockedAsync())
                return Forbid();

            var auditLog = CreateAuditLog();
            string apiKey = GetApiKey();

            // CheckLimitAndSkip supplies the rejection message when skip or limit is out of range.
            if (!CheckLimitAndSkip(skip, limit, out string message))
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(new { result = message });
            }

            Models.DataTableQueryResult<Models.ScheduledTask> queryResult = await DataTableQuery.ExecuteApiAsync(this,
                _context.ScheduledTasks, x => x, skip, limit, false);

            IQueryable<ApiScheduledTask> scheduledTasks = _mapper.ProjectTo<ApiScheduledTask>(queryResult.PagedRows.AsQueryable()).AsQueryable();

            long? totalCount = queryResult.TotalRowCount;

            // The raw "filter" query value decides which count is reported. With a filter, the
            // total is the filtered count; without one, it is the count of all rows.
            if (!string.IsNullOrEmpty(Request.Query["filter"].ToString()))
                totalCount = queryResult.FilteredRowCount;

            await AuditLogInformation(auditLog, apiKey, "GET", $"ScheduledTasks");

            // The second value is the next offset: for skip 0 and limit 100, it is 100.
            return Ok(new ApiGeneralReturn(totalCount, skip + limit, scheduledTasks));
        }
        /// <summary>
        /// Checks that the body's keys are exactly the set allowed for the given task type.
        /// Dictionary keys are unique, so a matching count plus every key being allowed means all
        /// required keys are present. For Report, four keys including "name" and "selectedGroups"
        /// pass, while a fifth or a missing key fails.
        /// </summary>
        private bool CheckValuesByType(ServerTaskType serverTaskType, Dictionary<string, object> values)
        {
            if (values == null || values.Count() <= 0)
                return false;

            switch (serverTaskType)
            {
                case ServerTaskType.Report:
                    if (values.Count() == 4)
                        return values.Keys.All(x => x == "name" || x == "properties" || x == "selectedDevices" || x == "selectedGroups");
                    else
                        return false;
                case ServerTaskType.CleanDeviceLogs:
                case ServerTaskType.DatabaseBackup:
                    if (values.Count() == 2)
                        return values.Keys.All(x => x == "name" || x == "properties");
                    else
                        return false;
                case ServerTaskType.Mail:
                    if (values.Count() == 9)
                        return values.Keys.All(x => x == "name" || x == "properties" || x == "mailTo" || x == "mailSubject" ||
                            x == "mailContent" || x == "bccList" || x == "ccList" || x == "selectedDevices" || x == "selectedGroups");
                    else
                        return false;
                // Any task type without a listed key set, or a null or empty dictionary, is
                // rejected.
                default:
                    return false;
            }
        }
        
        /// <summary>
        /// Creates an active scheduled agent task from a JSON body whose keys are checked against
        /// the Report key set. The task is saved and optionally started through
        /// ScheduledTaskStarter.
        /// </summary>
        [HttpPost("scheduledTasks/new/agent")]
        public async Task<IActionResult> CreateScheduledAgent([FromBody] dynamic scheduledTaskAgentDto)
        {
            if (await CheckIpIsBlockedAsync())
                return Forbid();

            var auditLog = CreateAuditLog();
            ApiKeyDto apiKey = await GetApiKeyDto();

            Guid? userIdOfApiKeyCreator = apiKey.CreatedByUserId;
            if (userIdOfApiKeyCreator == Guid.Empty)
                return BadRequest(new { result = "API Key not found." });

            // One UTC timestamp is used for the start-date floor and for both creation and
            // modification times of the task and its property.
            DateTime dateTime = DateTime.UtcNow;

            var scheduledTask = new ScheduledTask()
            {
                Id = Guid.NewGuid(),
                IsActive = true
            };

            var prop = new ScheduledTaskProperty();
            prop.ScheduledTaskId = scheduledTask.Id;
            // The dynamic body is converted to JObject at runtime. A body of another JSON shape
            // fails here, outside the try below.
            JObject scheduledTaskAgentDtoJObject = scheduledTaskAgentDto;

            var scheduledTaskAgent = scheduledTaskAgentDtoJObject.ToObject<Dictionary<string, object>>();
            if (!CheckValuesByType(ServerTaskType.Report, scheduledTaskAgent))
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest("Not a valid request!");
            }

            try
            {
                // SetPropertiesAndDevicesForApi fills both scheduledTask and prop from the
                // dictionary. Any exception it throws is reported as an invalid request.
                ScheduledTaskHelper.SetPropertiesAndDevicesForApi(_context, scheduledTaskAgent, scheduledTask, prop);
            }
            catch (Exception)
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest("Not a valid request!");
            }

            // A start date in the past is moved forward to now.
            if (prop.StartDate < dateTime)
                prop.StartDate = dateTime;

            scheduledTask.CreationTime = dateTime;
            scheduledTask.ModificationTime = dateTime;
            scheduledTask.CreatedByUserId = userIdOfApiKeyCreator;

            // For CustomScan, Arguments must deserialize to a CustomScanPath whose first path is
            // not empty. All other task types have their Arguments replaced with {"id":""}.
            if (prop.TaskType == AgentTaskType.CustomScan)
            {
                var customScanPath = JsonConvert.DeserializeObject<CustomScanPath>(prop.Arguments);
                if (customScanPath == null || customScanPath.FilePaths == null || string.IsNullOrEmpty(customScanPath.FilePaths.FirstOrDefault()))
                {
                    await AuditLogError(auditLog, apiKey.Key);
                    return BadRequest("At least one of the file or folder path must be added");
                }
            }
            else
                prop.Arguments = JsonConvert.SerializeObject(new { id = string.Empty }).ToString();

            // The property to be saved is copied from prop now, so it already holds the adjusted
            // StartDate and Arguments. Later checks read prop, not this copy.
            var scheduledTaskProperty = new ScheduledTaskProperty()
            {
                Id = Guid.NewGuid(),
                Name = scheduledTask.Name,
                ScheduledTaskId = scheduledTask.Id,
                StartImmediately = prop.StartImmediately,
                StartDate = prop.StartDate,
                TaskType = prop.TaskType,
                TimeType = prop.TimeType,
                WeekType = prop.WeekType,
                EventType = prop.EventType,
                EndDate = prop.EndDate,
                Minute = prop.Minute,
                IsEnd = prop.IsEnd,
                Hour = prop.Hour,
                Day = prop.Day,
                ReportType = prop.ReportType,
                ServerTaskType = prop.ServerTaskType,
                CreationTime = dateTime,
                ModificationTime = dateTime,
                Arguments = prop.Arguments
            };

            if (prop.ReportType > ReportType.Undefined)
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest("Report type should not be assigned on this process.");
            }

            if (prop.ServerTaskType != ServerTaskType.Report)
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest("Server task type should not be assigned for agent scheduled tasks.");
            }

            // The && binds tighter than ||. A task type passes if it lies between FullScan and
            // Isolate, or is SetPassword, RestartComputer or CustomScan, and it must also be a
            // defined enum value.
            if ((prop.TaskType < AgentTaskType.FullScan || prop.TaskType > AgentTaskType.Isolate) && 
                (prop.TaskType != AgentTaskType.SetPassword && prop.TaskType != AgentTaskType.RestartComputer 
                && prop.TaskType != AgentTaskType.CustomScan) || !Enum.IsDefined(prop.TaskType.GetType(), prop.TaskType))
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest("Task type should be selected.");
            }
                
            if ((prop.TimeType == TimeType.Undefined) || !Enum.IsDefined(prop.TimeType.GetType(), prop.TimeType))
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest("Time type should be selected.");
            }

            // A week type is only checked when the time type is Week.
            if ((prop.TimeType == TimeType.Week) && !Enum.IsDefined(prop.WeekType.GetType(), prop.WeekType))
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest("Week type should be selected.");
            }

            if (prop.Hour < 0 || prop.Hour > 23)
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest("The hour must be entered correctly.");
            }

            if (prop.Minute < 0 || prop.Minute > 59)
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest("The minute must be entered correctly.");
            }

            // Midnight-hour times need at least 30 minutes: 0:15 is rejected, while 0:30 and 1:05
            // pass.
            if (prop.Hour == 0 && prop.Minute < 30)
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest(new { result = "The minute cannot be less than 30." });
            }

            // The task is only added to the context at this point. If the device and group check
            // below fails, it returns before any SaveChangesAsync in this method.
            await _context.ScheduledTasks.AddAsync(scheduledTask);

            if (!scheduledTask.ScheduledDevices.Any() && !scheduledTask.ScheduledGroups.Any())
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest("At least one of the group or device must be selected.");
            }

            // The task is saved first and the property second, in two separate SaveChangesAsync
            // calls.
            await _context.SaveChangesAsync();

            var scheduledTaskPropertyList = new List<ScheduledTaskProperty>() { scheduledTaskProperty };
            await _context.ScheduledTaskProperties.AddRangeAsync(scheduledTaskPropertyList);
            await _context.SaveChangesAsync();

            // Agent tasks are created about one second later only when prop was linked to a task
            // with devices or groups. The job passes the first property of scheduledTask and the
            // StartImmediately flag.
            if (prop.ScheduledTask != null)
                if (prop.ScheduledTask.ScheduledDevices.Any() || prop.ScheduledTask.ScheduledGroups.Any())
                    WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(1), async () =>
                    {
                        await ScheduledTaskStarter.CreateAgentTasks(scheduledTask.ScheduledTaskProperties.FirstOrDefault(), prop.StartImmediately);
                    });

            await AuditLogInformation(auditLog, apiKey.Key, "POST", $"ScheduledTasks");

            return Ok(new { result = $"Created new Scheduled Task" });
        }
    }
}
