/*
 * Defines the REST endpoints that create scheduled server tasks (mailed device reports, database
 * backups, update deployment approvals) and the one that stops a task. Each create endpoint
 * follows the same path: reject blocked IPs, resolve the API key's creator, turn the JSON body
 * into a dictionary, validate it, and let ScheduledTaskHelper fill a working
 * ScheduledTaskProperty. It then copies that property into a fresh one, checks time and report
 * fields, and saves the task before the property. Last, it queues ScheduledTaskStarter one second
 * later and writes an audit entry. Failures after the key check are written to the audit log
 * before the 400 response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Workflow;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class ValvarelApiController : Controller
    {
        /// <summary>
        /// Creates scheduled report task by mail
        /// </summary>
        [HttpPost("scheduledTasks/new/reportbymail")]
        public async Task<IActionResult> CreateScheduledTaskReport([FromBody] object scheduledTaskReportByMailDto)
        {
            // The IP check runs before the audit log is created, so blocked callers get 403 and
            // leave no audit entry.
            if (await CheckIpIsBlockedAsync())
            {
                return Forbid();
            }

            // The same log object is passed to AuditLogError on every later failure and to
            // AuditLogInformation on success.
            var auditLog = CreateAuditLog();

            var apiKey = await GetApiKeyDto();
            Guid? userIdOfApiKeyCreator = apiKey.CreatedByUserId;
            if (userIdOfApiKeyCreator == Guid.Empty)
            {
                // This rejection is returned without an audit-log write, unlike the validation
                // failures further down.
                return BadRequest(new
                {
                    message = "API Key not found."
                });
            }
            // A mail task can't be sent without stored mail server settings, so a missing
            // "MailInformation" settings row stops creation before the body is read.
            var mailServerSettingKey =
                 await _context.Settings.FirstOrDefaultAsync(x => x.Key == "MailInformation");
            if (mailServerSettingKey == null)
            {
                return BadRequest(new
                {
                    message = "Saved email server settings were not found."
                });
            }

            // Both clocks are read once so every comparison below uses the same instant: UTC for
            // stored dates, local time for the daily hour check.
            DateTime timeUtc = DateTime.UtcNow;
            DateTime timeNowLocal = DateTime.Now;

            // The task is created active with its own id so the property and the helper can point
            // to it before anything is saved.
            ScheduledTask scheduledTask = new()
            {
                Id = Guid.NewGuid(),
                IsActive = true
            };

            // prop is a working object that the helper fills; it is linked by both foreign key and
            // navigation so the helper can reach the task, and its values are later copied into
            // the property that is actually stored.
            ScheduledTaskProperty prop = new()
            {
                ScheduledTaskId = scheduledTask.Id,
                ScheduledTask = scheduledTask
            };

            // The cast only works if the body was bound as a Newtonsoft JObject; any other runtime
            // type, such as a JSON array, makes it throw.
            JObject jObject = (JObject)scheduledTaskReportByMailDto;
            Dictionary<string, object> scheduledTaskReportByMailInfo = jObject.ToObject<Dictionary<string, object>>()!;
            
            // The dictionary is checked against the rules for mailed device reports before any
            // field is used.
            if (!CheckValuesByType(
                    ServerTaskType.DeviceReportByMail,
                    scheduledTaskReportByMailInfo))
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest(new
                {
                    message = "Not a valid request!"
                });
            }

            // A missing or null "name" entry becomes an empty string, which skips the length
            // check; only a name longer than NameMaxLength is rejected.
            var scheduledTaskReportByMailNameValue =
                scheduledTaskReportByMailInfo.FirstOrDefault(x => x.Key == "name").Value ??
                string.Empty;
            if (!string.IsNullOrEmpty(scheduledTaskReportByMailNameValue.ToString()) &&
                scheduledTaskReportByMailNameValue.ToString().Length > GeneralVariables.NameMaxLength)
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest(new
                {
                    message = $"Name should have a maximum length of {GeneralVariables.NameMaxLength}"
                });
            }

            try
            {
                // The helper copies dictionary values onto the task and prop and attaches devices;
                // any exception it throws is reported as a generic invalid request after an audit
                // entry.
                ScheduledTaskHelper.SetPropertiesAndDevicesForApi(_context, scheduledTaskReportByMailInfo,
                    scheduledTask, prop);
            }
            catch (Exception)
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest(new
                {
                    message = "Not a valid request!"
                });
            }

            // A start date in the past is moved forward to the current UTC time, so a task can't
            // start before it was created.
            if (prop.StartDate < timeUtc)
            {
                prop.StartDate = timeUtc;
            }

            if (prop.TimeType == TimeType.Day)
            {
                // A DateTime with unspecified kind is treated as UTC by ToLocalTime, so this turns
                // the stored UTC hour into the server's local hour on a fixed reference date. With
                // Hour 9 and a local offset of +3, hourValue is 12.
                DateTime result = new DateTime(2018, 1, 1, prop.Hour, 0, 0);
                var hourValue = result.ToLocalTime().Hour;
                // If the task starts today and the daily run time has already passed, the first
                // run moves to tomorrow. With hourValue 12 and local time 14:05, the start date
                // gains one day.
                if (prop.StartDate.Day == timeUtc.Day)
                {
                    if (hourValue < timeNowLocal.Hour ||
                        (hourValue == timeNowLocal.Hour && prop.Minute < timeUtc.Minute))
                    {
                        prop.StartDate = prop.StartDate.AddDays(1);
                    }
                }
            }

            if (prop.TimeType == TimeType.OneTime)
            {
                // For one-time tasks Hour and Minute act as a delay from now: Hour 2, Minute 30 at
                // 10:00 UTC gives a start of 12:30 UTC.
                prop.StartDate = timeUtc.AddHours(prop.Hour).AddMinutes(prop.Minute);
            }

            scheduledTask.CreationTime = timeUtc;
            scheduledTask.ModificationTime = timeUtc;
            scheduledTask.CreatedByUserId = userIdOfApiKeyCreator;

            prop.ServerTaskType = ServerTaskType.DeviceReportByMail;

            // reportTypes keeps one entry per parsed token, while reportTypeFlagBit combines them
            // into a single flag value.
            var reportTypes = new List<ReportTypeFlag>();

            ReportTypeFlag reportTypeFlagBit = 0;
            
            // Whitespace and square brackets are stripped, so a JSON-style list "[1, 3]" becomes
            // "1,3" before splitting on commas.
            prop.ReportTypes = prop.ReportTypes = new string(prop.ReportTypes
                .Where(x => !char.IsWhiteSpace(x)).ToArray()).Trim('[').Trim(']');
            var parseValue = prop.ReportTypes.Split(',');

            // Device or group assignment is read once here and is only needed for the
            // connected-devices report check.
            var hasDevicesOrGroups = prop.ScheduledTask.ScheduledDevices.Any() || scheduledTask.ScheduledGroups.Any();
            foreach (var bit in parseValue)
            {
                // Tokens that are not integers are skipped without error, so "1,x" is treated the
                // same as "1".
                if (int.TryParse(bit, out var result))
                {
                    // Each number is cast to ReportType and converted to its flag form so the
                    // three kinds that need devices or an app name can be checked one token at a
                    // time.
                    var reportType = ((ReportType)result).GetReportTypeFlag();
                    // Event log, running program and running service reports are refused on this
                    // endpoint, so one such token fails the whole request.
                    if (reportType == ReportTypeFlag.EventLogList ||
                        reportType == ReportTypeFlag.RunningPrograms ||
                        reportType == ReportTypeFlag.RunningServices)
                    {
                        await AuditLogError(auditLog, apiKey.Key);

                        return BadRequest(new { message = "Report type should be assigned on this process." });
                    }
                    else if (reportType == ReportTypeFlag.AppLogs && prop.AppName == null)
                    {
                        await AuditLogError(auditLog, apiKey.Key);

                        return BadRequest(new { message = "Appname not entered." });
                    }
                    else if (!hasDevicesOrGroups && reportType == ReportTypeFlag.ConnectedDevices)
                    {
                        await AuditLogError(auditLog, apiKey.Key);

                        return BadRequest(new { message = "The task could not be run because there are no devices or groups assigned to the scheduled task." });
                    }
                    // Valid flags are OR-ed together, so several report types are stored as one
                    // combined value.
                    reportTypeFlagBit |= reportType;
                    reportTypes.Add(reportType);
                }
            }

            // The hour and minute range checks run after the start date has already been computed,
            // and any failure returns before anything is saved.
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

            // Any time from 0:00 to 0:29 is refused: Hour 0 with Minute 15 fails, Hour 0 with
            // Minute 45 passes, and Hour 1 with Minute 0 passes. For one-time tasks this means a
            // delay of at least 30 minutes.
            if (prop.Hour == 0 && prop.Minute < 30)
            {
                await AuditLogError(auditLog, apiKey.Key);

                return BadRequest(new { message = "The minute cannot be less than 30." });
            }

            // The combined flag is stored as its decimal integer text rather than as the original
            // comma list.
            prop.ReportTypes = ((long)reportTypeFlagBit).ToString();
            // More than one parsed token makes this a detailed computer report; duplicates count
            // too, so "1,1" also gives DetailedComputerReport. A single token maps back through
            // the flag.
            prop.ReportType = reportTypes.Count > 1
                ? ReportType.DetailedComputerReport
                : reportTypeFlagBit.GetReportType();
            // The stored property is a fresh copy of the validated fields; EndDate defaults to one
            // year after the start date when none was sent.
            ScheduledTaskProperty scheduledTaskProperty = new ScheduledTaskProperty()
            {
                Id = Guid.NewGuid(),
                Name = scheduledTask.Name,
                ScheduledTaskId = scheduledTask.Id,
                StartImmediately = prop.StartImmediately,
                StartDate = prop.StartDate,
                EndDate = prop.EndDate ?? prop.StartDate.AddYears(1),
                TaskType = prop.TaskType,
                TimeType = prop.TimeType,
                WeekType = prop.WeekType,
                Minute = prop.Minute,
                EventType = prop.EventType,
                IsEnd = prop.IsEnd,
                Hour = prop.Hour,
                Day = prop.Day,
                ReportType = prop.ReportType,
                ReportTypes = prop.ReportTypes,
                ReportExportType = prop.ReportExportType,
                ServerTaskType = prop.ServerTaskType,
                CreationTime = timeUtc,
                ModificationTime = timeUtc,
                AppName = prop.AppName
            };

            // Undefined or lower values, Custom, and any value that isn't a named ReportType
            // member are rejected, so combined values that don't match a named member fail here.
            if (prop.ReportType <= ReportType.Undefined ||
                prop.ReportType == ReportType.Custom ||
                !Enum.IsDefined(prop.ReportType.GetType(), prop.ReportType))
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest(new
                {
                    message = "Report type should be assigned on this process."
                });
            }

            // A time type is required and must be a named member; weekly tasks also need a valid
            // week type.
            if (prop.TimeType == TimeType.Undefined ||
                !Enum.IsDefined(prop.TimeType.GetType(), prop.TimeType))
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest(new
                {
                    message = "Time type should be selected."
                });
            }

            if (prop.TimeType == TimeType.Week && !Enum.IsDefined(prop.WeekType.GetType(), prop.WeekType))
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest(new
                {
                    message = "Week type should be selected."
                });
            }

            // Mail delivery needs an exported file, so Undefined or lower and both popup export
            // types are refused.
            if (prop.ReportExportType <= ReportExportType.Undefined ||
                prop.ReportExportType == ReportExportType.Popup ||
                prop.ReportExportType == ReportExportType.DetailedPopup)
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest(new
                {
                    message = "Report Export type should be selected."
                });
            }

            // Receiver information is taken from the request dictionary and stored as JSON, marked
            // as mail-type data for the task runner.
            scheduledTaskProperty.ServerTaskPropertyType = ServerTaskPropertyType.MailType;
            scheduledTaskProperty.ServerTaskPropertyJson =
                JsonConvert.SerializeObject(ScheduledTaskHelper.ParseReceiverInformation(scheduledTaskReportByMailInfo));

            // The task is saved first so its row exists before the property that refers to it by
            // ScheduledTaskId is saved in a second call.
            await _context.ScheduledTasks.AddAsync(scheduledTask);
            await _context.SaveChangesAsync();

            List<ScheduledTaskProperty> scheduledTaskPropertyList = new List<ScheduledTaskProperty>() { scheduledTaskProperty };

            await _context.ScheduledTaskProperties.AddRangeAsync(scheduledTaskPropertyList);
            await _context.SaveChangesAsync();

            if (prop.ScheduledTask != null)
            {
                // The lambda reads the task's property collection when it runs, one second later,
                // not now; StartImmediately from the request is passed through to the starter.
                WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(1), async () =>
                    await ScheduledTaskStarter.CreateServerTask(scheduledTask.ScheduledTaskProperties.FirstOrDefault(),
                        prop.StartImmediately), true);
            }

            // The success audit entry records the HTTP method and the resource name.
            await AuditLogInformation(auditLog, apiKey.Key, "POST", "ScheduledTasks");
            return Ok(new { message = "Created new Scheduled Task" });
        }

        /// <summary>
        /// Creates scheduled database backup task.
        /// </summary>
        [HttpPost("scheduledTasks/new/databasebackup")]
        public async Task<IActionResult> CreateScheduledTaskDatabaseBackup([FromBody] object scheduledTaskDto)
        {
            // Blocked IPs get 403 before an audit log exists.
            if (await CheckIpIsBlockedAsync())
            {
                return Forbid();
            }

            var auditLog = CreateAuditLog();

            // As with the mail report, an empty creator id is rejected without an audit entry;
            // this endpoint does not need mail settings.
            var apiKey = await GetApiKeyDto();
            Guid? userIdOfApiKeyCreator = apiKey.CreatedByUserId;
            if (userIdOfApiKeyCreator == Guid.Empty)
            {
                return BadRequest(new
                {
                    message = "API Key not found."
                });
            }

            DateTime timeUtc = DateTime.UtcNow;

            ScheduledTask scheduledTask = new()
            {
                Id = Guid.NewGuid(),
                IsActive = true
            };

            ScheduledTaskProperty prop = new()
            {
                ScheduledTaskId = scheduledTask.Id,
                ScheduledTask = scheduledTask
            };

            // The body must have been bound as a JObject; the cast throws for any other runtime
            // type.
            JObject jObject = (JObject)scheduledTaskDto;
            Dictionary<string, object> scheduledDatabaseBackupTaskInfo = jObject.ToObject<Dictionary<string, object>>()!;
            
            // Validation uses the database backup rules; the failures on this endpoint mostly
            // return plain strings rather than message objects.
            if (!CheckValuesByType(
                    ServerTaskType.DatabaseBackup,
                    scheduledDatabaseBackupTaskInfo))
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest("Not a valid request!");
            }

            // A missing or null name becomes empty and passes; only names longer than
            // NameMaxLength fail.
            var taskNameValue =
                scheduledDatabaseBackupTaskInfo.FirstOrDefault(x => x.Key == "name").Value ??
                string.Empty;
            if (!string.IsNullOrEmpty(taskNameValue.ToString()) &&
                taskNameValue.ToString().Length > GeneralVariables.NameMaxLength)
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest(new
                {
                    message = $"Name should have a maximum length of {GeneralVariables.NameMaxLength}"
                });
            }

            try
            {
                // Helper failures of any kind become the same invalid-request response after an
                // audit entry.
                ScheduledTaskHelper.SetPropertiesAndDevicesForApi(_context, scheduledDatabaseBackupTaskInfo, scheduledTask, prop);
            }
            catch (Exception)
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest("Not a valid request!");
            }

            // Past start dates are clamped to now; unlike the mail report, there is no daily
            // next-day shift or one-time delay here.
            if (prop.StartDate < timeUtc)
            {
                prop.StartDate = timeUtc;
            }

            scheduledTask.CreationTime = timeUtc;
            scheduledTask.ModificationTime = timeUtc;
            scheduledTask.CreatedByUserId = userIdOfApiKeyCreator;
            prop.ServerTaskType = ServerTaskType.DatabaseBackup;

            // EndDate is copied as sent, with no one-year default, and no report or export fields
            // are carried over.
            ScheduledTaskProperty scheduledTaskProperty = new ScheduledTaskProperty()
            {
                Id = Guid.NewGuid(),
                Name = scheduledTask.Name,
                ScheduledTaskId = scheduledTask.Id,
                StartImmediately = prop.StartImmediately,
                StartDate = prop.StartDate,
                EndDate = prop.EndDate,
                TaskType = prop.TaskType,
                TimeType = prop.TimeType,
                WeekType = prop.WeekType,
                Minute = prop.Minute,
                EventType = prop.EventType,
                IsEnd = prop.IsEnd,
                Hour = prop.Hour,
                Day = prop.Day,
                ReportType = prop.ReportType,
                ServerTaskType = prop.ServerTaskType,
                CreationTime = timeUtc,
                ModificationTime = timeUtc
            };

            // A backup task must not carry a report type: anything above Undefined is refused.
            if (prop.ReportType > ReportType.Undefined)
            {
                await AuditLogError(auditLog, apiKey.Key);

                return BadRequest("Report type should be assigned on this process.");
            }

            // The time type must be set and be a named member; weekly schedules also need a named
            // week type.
            if (prop.TimeType == TimeType.Undefined ||
                !Enum.IsDefined(prop.TimeType.GetType(), prop.TimeType))
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest("Time type should be selected.");
            }

            if (prop.TimeType == TimeType.Week &&
                !Enum.IsDefined(prop.WeekType.GetType(), prop.WeekType))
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

            // Times from 0:00 to 0:29 are refused, for example Hour 0 with Minute 20.
            if (prop.Hour == 0 && prop.Minute < 30)
            {
                await AuditLogError(auditLog, apiKey.Key);

                return BadRequest(new { message = "The minute cannot be less than 30." });
            }

            // ServerTaskType was set to DatabaseBackup above, so this tags the stored property
            // with the backup property type for the runner.
            if (prop.ServerTaskType == ServerTaskType.DatabaseBackup)
            {
                scheduledTaskProperty.ServerTaskPropertyType = ServerTaskPropertyType.DatabaseBackup;
            }

            // The parent task is saved before its property, as in the mail report endpoint.
            await _context.ScheduledTasks.AddAsync(scheduledTask);
            await _context.SaveChangesAsync();

            List<ScheduledTaskProperty> scheduledTaskPropertyList = new List<ScheduledTaskProperty>() { scheduledTaskProperty };

            await _context.ScheduledTaskProperties.AddRangeAsync(scheduledTaskPropertyList);
            await _context.SaveChangesAsync();

            if (prop.ScheduledTask != null)
            {
                // The starter is queued one second later and reads the task's first property when
                // it runs.
                WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(1), async () =>
                    await ScheduledTaskStarter.CreateServerTask(scheduledTask.ScheduledTaskProperties.FirstOrDefault(),
                        prop.StartImmediately), true);
            }

            await AuditLogInformation(auditLog, apiKey.Key, "POST", "ScheduledTasks");
            return Ok(new { message = "Created new Scheduled Task" });
        }

        /// <summary>
        /// Creates scheduled update deployments task.
        /// </summary>
        [HttpPost("scheduledTasks/new/updatedeployments")]
        public async Task<IActionResult> CreateScheduledTaskUpdateDeployments([FromBody] object scheduledTaskDto)
        {
            // Blocked IPs are refused with 403 before any audit logging.
            if (await CheckIpIsBlockedAsync())
            {
                return Forbid();
            }

            var auditLog = CreateAuditLog();

            // An empty creator id is rejected without an audit entry.
            var apiKey = await GetApiKeyDto();
            Guid? userIdOfApiKeyCreator = apiKey.CreatedByUserId;
            if (userIdOfApiKeyCreator == Guid.Empty)
            {
                return BadRequest(new
                {
                    message = "API Key not found."
                });
            }
            
            DateTime timeUtc = DateTime.UtcNow;

            ScheduledTask scheduledTask = new()
            {
                Id = Guid.NewGuid(),
                IsActive = true
            };

            ScheduledTaskProperty prop = new()
            {
                ScheduledTaskId = scheduledTask.Id,
                ScheduledTask = scheduledTask
            };

            // The body must arrive as a JObject; other runtime types make the cast throw.
            JObject jObject = (JObject)scheduledTaskDto;
            Dictionary<string, object> scheduledUpdateDeploymentTaskInfo = jObject.ToObject<Dictionary<string, object>>()!;
            
            // Validation uses the Deployment rules, while the type stored below is
            // UpdateDeploymentTaskApproval.
            if (!CheckValuesByType(
                    ServerTaskType.Deployment,
                    scheduledUpdateDeploymentTaskInfo))
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest("Not a valid request!");
            }

            // Only names longer than NameMaxLength are refused; a missing name is treated as
            // empty.
            var taskNameValue =
                scheduledUpdateDeploymentTaskInfo.FirstOrDefault(x => x.Key == "name").Value ??
                string.Empty;
            if (!string.IsNullOrEmpty(taskNameValue.ToString()) &&
                taskNameValue.ToString().Length > GeneralVariables.NameMaxLength)
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest(new
                {
                    message = $"Name should have a maximum length of {GeneralVariables.NameMaxLength}"
                });
            }

            try
            {
                // Any exception from the helper is reported as an invalid request after an audit
                // entry.
                ScheduledTaskHelper.SetPropertiesAndDevicesForApi(_context, scheduledUpdateDeploymentTaskInfo, scheduledTask, prop);
            }
            catch (Exception)
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest("Not a valid request!");
            }

            // Start dates in the past are moved to the current UTC time.
            if (prop.StartDate < timeUtc)
            {
                prop.StartDate = timeUtc;
            }

            scheduledTask.CreationTime = timeUtc;
            scheduledTask.ModificationTime = timeUtc;
            scheduledTask.CreatedByUserId = userIdOfApiKeyCreator;
            // The stored server task type differs from the one used in validation, and the
            // property type further down is chosen from this value.
            prop.ServerTaskType = ServerTaskType.UpdateDeploymentTaskApproval;

            // Only scheduling fields are copied; EndDate is kept as sent and no report data is
            // carried.
            ScheduledTaskProperty scheduledTaskProperty = new ScheduledTaskProperty()
            {
                Id = Guid.NewGuid(),
                Name = scheduledTask.Name,
                ScheduledTaskId = scheduledTask.Id,
                StartImmediately = prop.StartImmediately,
                StartDate = prop.StartDate,
                EndDate = prop.EndDate,
                TaskType = prop.TaskType,
                TimeType = prop.TimeType,
                WeekType = prop.WeekType,
                Minute = prop.Minute,
                EventType = prop.EventType,
                IsEnd = prop.IsEnd,
                Hour = prop.Hour,
                Day = prop.Day,
                ReportType = prop.ReportType,
                ServerTaskType = prop.ServerTaskType,
                CreationTime = timeUtc,
                ModificationTime = timeUtc
            };

            // Deployment approval tasks can't carry a report type above Undefined.
            if (prop.ReportType > ReportType.Undefined)
            {
                await AuditLogError(auditLog, apiKey.Key);

                return BadRequest("Report type should be assigned on this process.");
            }

            // A named time type is required, and weekly tasks also need a named week type.
            if (prop.TimeType == TimeType.Undefined ||
                !Enum.IsDefined(prop.TimeType.GetType(), prop.TimeType))
            {
                await AuditLogError(auditLog, apiKey.Key);
                return BadRequest("Time type should be selected.");
            }

            if (prop.TimeType == TimeType.Week &&
                !Enum.IsDefined(prop.WeekType.GetType(), prop.WeekType))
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

            // The combined time 0:00 to 0:29 is refused, for example Hour 0 with Minute 10.
            if (prop.Hour == 0 && prop.Minute < 30)
            {
                await AuditLogError(auditLog, apiKey.Key);

                return BadRequest(new { message = "The minute cannot be less than 30." });
            }

            // Because the type was set above, this marks the stored property as update parameter
            // data.
            if (prop.ServerTaskType == ServerTaskType.UpdateDeploymentTaskApproval)
            {
                scheduledTaskProperty.ServerTaskPropertyType = ServerTaskPropertyType.UpdateParameter;
            }

            // The task row is saved first, then its property in a separate save.
            await _context.ScheduledTasks.AddAsync(scheduledTask);
            await _context.SaveChangesAsync();

            List<ScheduledTaskProperty> scheduledTaskPropertyList = new List<ScheduledTaskProperty>() { scheduledTaskProperty };

            await _context.ScheduledTaskProperties.AddRangeAsync(scheduledTaskPropertyList);
            await _context.SaveChangesAsync();

            if (prop.ScheduledTask != null)
            {
                // The deferred starter reads the task's first property when it runs, one second
                // later.
                WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(1), async () =>
                    await ScheduledTaskStarter.CreateServerTask(scheduledTask.ScheduledTaskProperties.FirstOrDefault(),
                        prop.StartImmediately), true);
            }

            await AuditLogInformation(auditLog, apiKey.Key, "POST", "ScheduledTasks");
            return Ok(new { message = "Created new Scheduled Task" });
        }

        /// <summary>
        /// Stops the scheduled task.
        /// </summary>
        /// <param name="scheduledTaskId">Task ID</param>
        [HttpPut("scheduledTasks/{scheduledTaskId}/stop")]
        public async Task<IActionResult> SetStopScheduledTask(Guid scheduledTaskId)
        {
            // Blocked IPs get 403 before any lookup or audit entry.
            if (await CheckIpIsBlockedAsync())
            {
                return Forbid();
            }

            var auditLog = CreateAuditLog();
            // Stopping only needs the raw key for audit entries, not the creator's user id.
            var apiKey = GetApiKey();
            var scheduledTask = await _context.ScheduledTasks.FirstOrDefaultAsync(x => x.Id == scheduledTaskId);
            // An unknown id is logged as an error and answered with 404.
            if (scheduledTask == null)
            {
                await AuditLogError(auditLog, apiKey);
                return NotFound();
            }

            // Stopping only clears IsActive; the task and its properties stay stored. Stopping an
            // already inactive task succeeds again with the same response.
            scheduledTask.IsActive = false;
            await _context.SaveChangesAsync();

            await AuditLogInformation(auditLog, apiKey, "PUT", "ScheduledTasks");
            return Ok(new
            {
                message = "Task successfully stopped."
            });
        }
    }
}
