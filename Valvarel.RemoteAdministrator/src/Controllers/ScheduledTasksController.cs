/*
 * Serves the scheduled-task API: listing, reading, creating, editing, deleting, switching on or
 * off and running tasks at once, plus an LDAP connection test. Each action first resolves the
 * signed-in user and runs the page permission check. It then runs the admin check, whose IsAdmin
 * and IsPermitted flags decide how much ownership and group checking follows. Create and edit turn
 * a loose JSON body into a dictionary that ScheduledTaskHelper.SetPropertiesAndDevices unpacks
 * into a task, its device and group links and one ScheduledTaskProperty. The start date is then
 * set by time type and the rows are saved. After a save, work is queued through
 * WorkflowTaskScheduler with a one-second delay: as agent tasks when devices or groups are
 * assigned, otherwise as a server task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper;
using Valvarel.RemoteAdministrator.Common.Security;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Workflow;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Valvarel.RemoteAdministrator.Controllers
{
    /// <inheritdoc />
    [Authorize]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public class ScheduledTasksController : Controller
    {
        /// <summary>
        /// Database context shared by every action; tracked entities loaded in one action are saved
        /// through this same instance.
        /// </summary>
        private readonly ValvarelDbContext _context;
        /// <summary>
        /// Used both to project queries to ScheduledTaskDto inside the database query and to map
        /// single loaded entities.
        /// </summary>
        private readonly IMapper _mapper;
        /// <summary>
        /// Handles invalid model state for the LDAP check and produces that action's response in
        /// that case.
        /// </summary>
        private readonly HandleExceededInputControlHelper _inputControlHelper;

        /// <inheritdoc />
        public ScheduledTasksController(ValvarelDbContext context, IMapper mapper, HandleExceededInputControlHelper inputControlHelper)
        {
            // All three dependencies come from dependency injection and are kept for the lifetime
            // of the request's controller instance.
            _context = context;
            _mapper = mapper;
            _inputControlHelper = inputControlHelper;
        }

        /// <summary>
        /// GET api/scheduledTasks
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Get()
        {
            IQueryable<ScheduledTaskDto> scheduled = null;
            // The user is resolved before anything else because both the permission check and the
            // admin check need it, and user.Id and user.Name are read below.
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ScheduledTasks);
            // A non-empty Message means the admin check itself failed, and that message is
            // returned as the 400 body before any query runs.
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }

            // Creator, devices and groups are included so the projection can reach them; nothing
            // runs against the database until DataTableQuery executes the query.
            var scheduledTaskQuery =
                _context.ScheduledTasks.Include(x => x.CreatedByUser)
                    .Include(x => x.ScheduledDevices)
                    .Include(x => x.ScheduledGroups).AsQueryable();

            var partnerPermittedUserIds = new List<Guid?>();
            try
            {
                // The partner lookup reads the request itself; any exception it throws becomes a
                // 400 carrying the exception message. The null-conditional ToList can leave the
                // list null, which the next check handles.
                partnerPermittedUserIds = (await UserHelper.GetPartnerPermittedUserIds(_context, Request))?.ToList();
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }

            // Visibility rules: a non-empty partner-permitted list restricts results to tasks
            // created by those users, even for admins. Otherwise admins and permitted users see
            // everything, partners see tasks created by their PermittedUsers, and anyone else sees
            // only their own tasks.
            if (partnerPermittedUserIds == null || !partnerPermittedUserIds.Any())
            {
                if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
                {
                    if (user.Role == UserRole.Partner)
                    {
                        // Loaded into memory first so the Contains in the next filter is
                        // translated into an IN list over the collected ids.
                        List<Guid?> permittedUsers = _context.PermittedUsers.Where(x => x.UserId == user.Id).Select(x => x.PermittedUserId).ToList();
                        scheduledTaskQuery =
                            scheduledTaskQuery.Where(x => permittedUsers.Contains(x.CreatedByUserId));
                    }
                    else
                    {
                        scheduledTaskQuery =
                            scheduledTaskQuery.Where(x => x.CreatedByUserId == user.Id);
                    }
                }
            }
            else
            {
                scheduledTaskQuery =
                    scheduledTaskQuery.Where(x => partnerPermittedUserIds.Contains(x.CreatedByUserId));
            }

            // Tasks with no ScheduledTaskProperties rows are left out of the list, so a task whose
            // property row was never saved does not appear here.
            scheduled = _mapper.ProjectTo<ScheduledTaskDto>(scheduledTaskQuery.Where(x => x.ScheduledTaskProperties.Count > 0).AsQueryable()).AsQueryable();
            // Tasks created by the default remote admin account stay hidden from every other user;
            // for example, an admin named anything else still does not see them.
            if (!user.Name.Equals(GeneralVariables.DefaultRemoteAdmin))
            {
                scheduled = scheduled.Where(x => !x.UserName.Equals(GeneralVariables.DefaultRemoteAdmin));
            }

            // The final query, with the identity selector and false flag, goes to
            // DataTableQuery.ExecuteAsync together with this controller, and its result is
            // returned unchanged as the 200 body.
            DataTableQueryResult<ScheduledTaskDto> result = await DataTableQuery.ExecuteAsync(this, scheduled, x => x, false);

            return Ok(result);
        }

        /// <summary>
        /// POST api/scheduledTasks
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] dynamic scheduledTaskDto)
        {
            // The audit entry is built first so every exit path below can record it with its own
            // severity.
            var auditLog = new AuditLog() { AuditLogActionType = AuditLogActionType.Create, HostAddress = this.GetRemoteIpAddressInt(), AuditLogDomain = AuditLogDomain.ScheduledTask };

            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.ScheduledTasks, PageId.Undefined, auditLog);

            // UTC now is used for stored dates and comparisons; local time is used only to compare
            // against the local hour derived for daily tasks.
            DateTime now = DateTime.UtcNow;
            DateTime localTime = DateTime.Now;
            // New tasks start active and get their key here, so the property built later can point
            // at it through ScheduledTaskId.
            var scheduledTask = new ScheduledTask() { Id = Guid.NewGuid(), IsActive = true };
            ScheduledTaskProperty prop = new ScheduledTaskProperty();
            // The dynamic body is expected to be a JObject; it is flattened to a string-keyed
            // dictionary that the permission and parsing helpers read by key.
            JObject values = scheduledTaskDto;
            var dictionary = values.ToObject<Dictionary<string, object>>();

            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            bool isAdminOrPermitted = checkUserAdminResponse.IsAdmin || checkUserAdminResponse.IsPermitted;
            // A failed admin check is logged as a warning before the 400 is returned.
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest(checkUserAdminResponse.Message);
            }

            // Users who are neither admin nor permitted go through the scheduled-task permission
            // check with the raw dictionary and the audit entry.
            if (!isAdminOrPermitted)
            {
                UserHelper.CheckUserPermissionForScheduledTask(_context, dictionary, user, auditLog);
            }
            if (!isAdminOrPermitted)
            {
                // The selectedDevices and selectedGroups values arrive as comma-separated strings
                // and are split before each id list is checked. A missing value yields a null
                // array because of the null-conditional. Devices pass true as the last argument,
                // groups leave it at its default.
                foreach (var keyValuePair in dictionary)
                {
                    if (keyValuePair.Key == "selectedDevices")
                    {
                        string[] devices = keyValuePair.Value?.ToString().Split(",");
                        await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, null, devices, true);
                    }
                    else if (keyValuePair.Key == "selectedGroups")
                    {
                        string[] groups = keyValuePair.Value?.ToString().Split(",");
                        await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, null, groups);
                    }
                }
            }

            // After this call the task's device and group links and the prop fields are read as
            // filled, so every check below depends on it running first.
            ScheduledTaskHelper.SetPropertiesAndDevices(_context, dictionary, scheduledTask, prop);

            // Even permitted users may not create DeleteLdapUser or DeleteUser tasks; only full
            // admins pass this check.
            if (!checkUserAdminResponse.IsAdmin)
            {
                if (prop.ServerTaskType == ServerTaskType.DeleteLdapUser || prop.ServerTaskType == ServerTaskType.DeleteUser)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    return BadRequest("TaskTypeNotPermitted");
                }
            }

            // For ordinary users every assigned group must be among the user's PermittedGroups.
            // With no groups assigned, All is true and the check passes.
            if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted &&
                     !scheduledTask.ScheduledGroups.All(x => user.PermittedGroups.Any(g => g.GroupId == x.GroupId)))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest("PermissionError");
            }

            // A start date in the past is moved up to the current UTC time.
            if (prop.StartDate < now)
            {
                prop.StartDate = now;
            }

            // Daily tasks store the hour as UTC. Building a DateTime with unspecified kind and
            // calling ToLocalTime treats it as UTC, using the offset in force on that fixed date.
            // Example: on a UTC+3 server, Hour 6 gives local 9. If local time is already 10:00 and
            // the start is today, the start moves to tomorrow.
            if (prop.TimeType == TimeType.DailyAt)
            {
                var dt = new DateTime(2018, 1, 1, prop.Hour, 0, 0);
                int getHourValue = dt.ToLocalTime().Hour;
                if (prop.StartDate.Day == now.Day)
                {
                    if (getHourValue < localTime.Hour || (getHourValue == localTime.Hour && prop.Minute < now.Minute))
                    {
                        prop.StartDate = prop.StartDate.AddDays(1);
                    }
                }
            }
            // For hour-based tasks Hour and Minute form a delay from now. Example: Hour 2, Minute
            // 30 at 10:00 UTC gives a start of 12:30 UTC, replacing any requested start date.
            if (prop.TimeType == TimeType.Hour)
            {
                prop.StartDate = now.AddHours(prop.Hour).AddMinutes(prop.Minute);
            }

            // Creation and modification share the same instant so a new task shows as unmodified.
            scheduledTask.CreationTime = now;
            scheduledTask.ModificationTime = now;

            // The saved property is a fresh copy of prop with its own Id, linked to the new task
            // and named after it; prop itself is not added to the context here.
            var scheduledTaskProperty = new ScheduledTaskProperty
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
                ReportTypes = prop.ReportTypes,
                ServerTaskType = prop.ServerTaskType,
                CreationTime = now,
                ModificationTime = now,
                Arguments = prop.Arguments,
                AppName = prop.AppName,
                ReportExportType = prop.ReportExportType,
                ThreatCount = prop.ThreatCount,
                ThreatDetectionMinute = prop.ThreatDetectionMinute,
                WhenTaskFailedValue = prop.WhenTaskFailedValue,
                WhenTaskSucceedValue = prop.WhenTaskSucceedValue,
                ArgumentsForWhenSuccess = prop.ArgumentsForWhenSuccess,
                ArgumentsForWhenFailed = prop.ArgumentsForWhenFailed,
            };

            // Property type is chosen by successive checks, so when more than one applies the
            // later one wins. A report task gets MailType with the parsed receiver details as
            // JSON. An LDAP sync task overrides that with its own type and the LDAP user details.
            if (prop.ReportType > ReportType.Undefined)
            {
                scheduledTaskProperty.ServerTaskPropertyType = ServerTaskPropertyType.MailType;
                scheduledTaskProperty.ServerTaskPropertyJson = JsonConvert.SerializeObject(ScheduledTaskHelper.ParseReceiverInformation(dictionary));
            }

            if (prop.ServerTaskType == ServerTaskType.LDAPUserSync)
            {
                scheduledTaskProperty.ServerTaskPropertyType = ServerTaskPropertyType.LDAPUserSync;
                scheduledTaskProperty.ServerTaskPropertyJson = JsonConvert.SerializeObject(ScheduledTaskHelper.LdapUserDtoInfo(dictionary));
            }

            if (prop.ServerTaskType == ServerTaskType.DeleteLdapUser)
            {
                scheduledTaskProperty.ServerTaskPropertyType = ServerTaskPropertyType.DeleteLdapUser;

            }

            if (prop.ServerTaskType == ServerTaskType.ExecuteScript)
            {
                scheduledTaskProperty.ServerTaskPropertyType = ServerTaskPropertyType.ExecuteScript;
            }

            // AddAsync only starts tracking the task; nothing is written until SaveChangesAsync.
            await _context.ScheduledTasks.AddAsync(scheduledTask);
            bool customDevicesExist = scheduledTask.ScheduledDevices.Any() || scheduledTask.ScheduledGroups.Any();

            // A task set to start immediately needs either devices or groups, or a server task
            // type; otherwise it is rejected before any save. When it passes, LastRunTime is
            // stamped now.
            if (prop.StartImmediately)
            {

                if (!customDevicesExist && prop.ServerTaskType == ServerTaskType.Undefined)
                {
                    return BadRequest("NoDeviceOrGroupExist");
                }

                scheduledTask.LastRunTime = now;
            }

            // The task and its links are written here, before the property, in a separate save.
            await _context.SaveChangesAsync();

            var scheduledTaskProperties = new List<ScheduledTaskProperty>() { scheduledTaskProperty };
            // Mail-type properties need the MailInformation setting to exist; without it the
            // request returns mailError before the property rows are added.
            foreach (ScheduledTaskProperty property in scheduledTaskProperties)
            {
                if (property.ServerTaskPropertyType == ServerTaskPropertyType.MailType)
                {
                    var mailSetting = await _context.Settings.FirstOrDefaultAsync(x => x.Key == "MailInformation");
                    if (mailSetting is null)
                    {
                        return BadRequest("mailError");
                    }
                }
            }

            // The property is stored in a second save that runs once the mail check has passed.
            await _context.ScheduledTaskProperties.AddRangeAsync(scheduledTaskProperties);
            await _context.SaveChangesAsync();

            if (scheduledTask is not null)
            {
                if (scheduledTask.ScheduledDevices.Any() || scheduledTask.ScheduledGroups.Any())
                {
                    // The lambda captures scheduledTask and prop, so the task's first property and
                    // the immediate-start flag are read when the queued work runs. Tasks with
                    // devices or groups go to agents; otherwise only a defined server task type is
                    // queued, and a task with neither queues nothing.
                    WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(1), async () => await ScheduledTaskStarter.CreateAgentTasks(scheduledTask.ScheduledTaskProperties.FirstOrDefault(), prop.StartImmediately));
                }
                else if (prop.ServerTaskType != ServerTaskType.Undefined)
                {
                    WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(1), async () => await ScheduledTaskStarter.CreateServerTask(scheduledTask.ScheduledTaskProperties.FirstOrDefault(), prop.StartImmediately));
                }
            }

            // Success is logged as Information with the task name as detail.
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = scheduledTask.Name;
            await _context.CreateAuditLogAsync(auditLog, user);
            return Ok();
        }

        private TimeSpan SetTimeSpan(TimeType timeType, int value)
        {
            switch (timeType)
            {
                case TimeType.Hour:
                    return TimeSpan.FromHours(value);

                case TimeType.PeriodInDays:
                    return TimeSpan.FromDays(value);

                default:
                    return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// GET api/scheduledTasks/{id}
        /// </summary>
        [HttpGet("{id}")]
        public async Task<IActionResult> GetById(Guid id)
        {
            // Reading a task needs only view permission on the scheduled-tasks page, the same pair
            // of page ids used by the list.
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ScheduledTasks);

            // The task is loaded without includes, so its properties may be empty after mapping,
            // which the block below handles.
            var scheduledTask = await _context.ScheduledTasks.FirstOrDefaultAsync(x => x.Id == id);
            if (scheduledTask is null)
            {
                return NotFound();
            }

            var userResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

            // The ownership helper runs with the admin result before anything is mapped or
            // returned.
            await UserHelper.IsTheUserChangingTheirOwnCreation(_context, user, scheduledTask.CreatedByUserId, userResponse);

            var mapped = _mapper.Map<ScheduledTaskDto>(scheduledTask);
            // When the mapping yields no properties, they are loaded directly by ScheduledTaskId
            // and converted to DTOs.
            if (!mapped.Properties.Any())
            {
                var selectedTask = await _context.ScheduledTaskProperties.Where(x => x.ScheduledTaskId == id)
                    .ToListAsync();
                if (selectedTask.Count > 0)
                {
                    var property = selectedTask.FirstOrDefault();
                    // Except for hour-based tasks, the stored UTC hour is turned into the server's
                    // local hour the same way as on create. Example: stored 6 on a UTC+3 server
                    // reads as 9. Hour-based tasks keep the raw count because it is a delay, not a
                    // time of day.
                    int getHourValue = property.Hour;
                    if (property.TimeType != TimeType.Hour)
                    {
                        var dt = new DateTime(2018, 1, 1, getHourValue, 0, 0);
                        getHourValue = dt.ToLocalTime().Hour;
                    }
                    // Every loaded property gets the first property's converted hour; these
                    // tracked entities are changed in memory only, since this action never saves.
                    selectedTask.ForEach(x => x.Hour = getHourValue);
                    mapped.Properties = selectedTask.Select(x => new ScheduledTaskPropertyDto(x)).ToList();
                }
                else
                {
                    // An empty list rather than null is returned when the task has no property
                    // rows.
                    mapped.Properties = new List<ScheduledTaskPropertyDto>();
                }
            }

            return Ok(mapped);
        }

        /// <summary>
        /// PUT api/scheduledTasks/{id}
        /// </summary>
        [HttpPut("{id}")]
        public async Task<IActionResult> Put(Guid id, [FromBody] dynamic scheduledTaskDto)
        {
            var auditLog = new AuditLog() { AuditLogActionType = AuditLogActionType.Modify, HostAddress = this.GetRemoteIpAddressInt(), AuditLogDomain = AuditLogDomain.ScheduledTask };

            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.ScheduledTasks, PageId.Undefined, auditLog);

            // Devices, groups and properties are all included because each collection is removed,
            // rebuilt or checked below.
            var scheduledTask = await _context.ScheduledTasks
                .Where(x => x.Id == id)
                .Include(x => x.ScheduledDevices)
                .Include(x => x.ScheduledGroups)
                .Include(x => x.ScheduledTaskProperties).FirstOrDefaultAsync(x => x.Id == id);

            // An unknown id is logged as an error and answered with a plain 400.
            if (scheduledTask is null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest();
            }

            var userResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            // Admins and permitted users skip the dictionary permission check and the per-device
            // and per-group checks.
            bool isPermitted = userResponse.IsAdmin || userResponse.IsPermitted;
            JObject values = scheduledTaskDto;
            var dictionary = values.ToObject<Dictionary<string, object>>();
            if (!isPermitted)
            {
                UserHelper.CheckUserPermissionForScheduledTask(_context, dictionary, user, auditLog);
            }

            // The ownership helper runs with the audit entry before any data changes begin.
            await UserHelper.IsTheUserChangingTheirOwnCreation(_context, user, scheduledTask.CreatedByUserId, userResponse, auditLog);

            var prop = new ScheduledTaskProperty();
            if (!isPermitted)
            {
                // Same comma-separated device and group checks as on create, applied to the
                // incoming values.
                foreach (var keyValuePair in dictionary)
                {
                    if (keyValuePair.Key == "selectedDevices")
                    {
                        string[] devices = keyValuePair.Value?.ToString().Split(",");
                        await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, null, devices, true);
                    }
                    else if (keyValuePair.Key == "selectedGroups")
                    {
                        string[] groups = keyValuePair.Value?.ToString().Split(",");
                        await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, null, groups);
                    }
                }
            }

            // The old device assignments are removed in a transaction that only a completed update
            // commits; a rejected update rolls it back before its audit entry is written.
            using var transaction = await _context.Database.BeginTransactionAsync();
            // Old device links are deleted inside the transaction before the helper refills
            // ScheduledDevices from the request.
            _context.ScheduledDevices.RemoveRange(scheduledTask.ScheduledDevices);
            await _context.SaveChangesAsync();

            // UTC now drives stored dates; local time is used only for the daily-hour comparison.
            DateTime now = DateTime.UtcNow;
            DateTime localTime = DateTime.Now;
            // Fills prop and replaces the task's device and group links from the dictionary; the
            // checks below read what it produced.
            ScheduledTaskHelper.SetPropertiesAndDevices(_context, dictionary, scheduledTask, prop);
            bool customDevicesExist = scheduledTask.ScheduledDevices.Any() || scheduledTask.ScheduledGroups.Any();

            // The immediate-start rule matches create: devices, groups or a server task type are
            // required, and LastRunTime is stamped now.
            if (prop.StartImmediately)
            {

                if (!customDevicesExist && prop.ServerTaskType == ServerTaskType.Undefined)
                {
                    return BadRequest("NoDeviceOrGroupExist");
                }

                scheduledTask.LastRunTime = now;
            }

            // For users without admin or permitted status, every newly assigned group must be
            // among their PermittedGroups. A failure rolls back the device removal before logging
            // a warning.
            if (!isPermitted && !scheduledTask.ScheduledGroups.All(x => user.PermittedGroups.Any(g => g.GroupId == x.GroupId)))
            {
                await transaction.RollbackAsync();
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest("PermissionError");
            }

            // prop becomes the task's new single property, so it is linked to the existing task
            // id.
            prop.ScheduledTaskId = scheduledTask.Id;

            // Every existing property is checked and then marked for removal. A mail-type property
            // without the MailInformation setting rolls back and logs an error instead.
            foreach (ScheduledTaskProperty property in scheduledTask.ScheduledTaskProperties)
            {
                if (property.ServerTaskPropertyType == ServerTaskPropertyType.MailType)
                {
                    var mailSetting = await _context.Settings.FirstOrDefaultAsync(x => x.Key == "MailInformation");
                    if (mailSetting is null)
                    {
                        await transaction.RollbackAsync();
                        auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                        await _context.CreateAuditLogAsync(auditLog, user);
                        return BadRequest("mailError");
                    }
                }
                _context.ScheduledTaskProperties.Remove(property);
            }

            prop.ModificationTime = now;
            scheduledTask.ModificationTime = now;
            // This runs before Clear, so it compares against the old properties. If none had the
            // new TaskType, LastRunTime is reset to the first moment of year 1, as if the task had
            // never run.
            if (scheduledTask.ScheduledTaskProperties.FirstOrDefault(x => x.TaskType == prop.TaskType) == null)
            {
                scheduledTask.LastRunTime = new DateTime(1, 1, 1, 0, 0, 0);
            }

            // Clearing the collection leaves the earlier Remove calls to delete the old rows, so
            // only prop remains attached afterwards.
            scheduledTask.ScheduledTaskProperties.Clear();
            // Start dates by time type: daily tasks use the same local-hour rollover as on create,
            // and hour-based tasks start after Hour and Minute from now. Period, hourly, weekly
            // and day tasks restart at now. Any other type keeps the start date the helper set.
            switch (prop.TimeType)
            {
                case TimeType.DailyAt:
                    var dt = new DateTime(2018, 1, 1, prop.Hour, 0, 0);
                    int getHourValue = dt.ToLocalTime().Hour;
                    if (prop.StartDate.Day == now.Day)
                    {
                        if (getHourValue < localTime.Hour || (getHourValue == localTime.Hour && prop.Minute < now.Minute))
                        {
                            prop.StartDate = prop.StartDate.AddDays(1);
                        }
                    }
                    break;
                case TimeType.Hour:
                    prop.StartDate = now.AddHours(prop.Hour).AddMinutes(prop.Minute);
                    break;
                case TimeType.PeriodInDays:
                case TimeType.Hourly:
                case TimeType.Week:
                case TimeType.Day:
                    prop.StartDate = now;
                    break;
            }

            // Same successive type choice as on create: reports become MailType with receiver
            // JSON, and an LDAP sync task overrides that.
            if (prop.ReportType > ReportType.Undefined)
            {
                prop.ServerTaskPropertyType = ServerTaskPropertyType.MailType;
                prop.ServerTaskPropertyJson = JsonConvert.SerializeObject(ScheduledTaskHelper.ParseReceiverInformation(dictionary));
            }

            if (prop.ServerTaskType == ServerTaskType.LDAPUserSync)
            {
                prop.ServerTaskPropertyType = ServerTaskPropertyType.LDAPUserSync;
                prop.ServerTaskPropertyJson = JsonConvert.SerializeObject(ScheduledTaskHelper.LdapUserDtoInfo(dictionary));
            }

            if (prop.ServerTaskType == ServerTaskType.DeleteLdapUser)
            {
                prop.ServerTaskPropertyType = ServerTaskPropertyType.DeleteLdapUser;
            }

            scheduledTask.ScheduledTaskProperties.Add(prop);

            // The device links rebuilt by the helper are added again after the earlier removal,
            // all within the same transaction.
            await _context.ScheduledDevices.AddRangeAsync(scheduledTask.ScheduledDevices);
            prop.Name = scheduledTask.Name;

            _context.ScheduledTaskProperties.Add(prop);
            _context.ScheduledTasks.Update(scheduledTask);
            // One save writes the property swap, device links and task changes; the commit then
            // makes the earlier device deletion permanent together with them.
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();

            if (scheduledTask is not null)
            {
                if (scheduledTask.ScheduledDevices.Any() || scheduledTask.ScheduledGroups.Any())
                {
                    // Queuing follows the same rule as on create and runs after the commit, so the
                    // queued work is not undone by a rollback.
                    WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(1), async () => await ScheduledTaskStarter.CreateAgentTasks(scheduledTask.ScheduledTaskProperties.FirstOrDefault(), prop.StartImmediately));
                }
                else if (prop.ServerTaskType != ServerTaskType.Undefined)
                {
                    WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(1), async () => await ScheduledTaskStarter.CreateServerTask(scheduledTask.ScheduledTaskProperties.FirstOrDefault(), prop.StartImmediately));
                }
            }

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = scheduledTask.Name;
            await _context.CreateAuditLogAsync(auditLog, user);
            // The response body carries only the task id.
            return CreatedAtRoute("GetById", new { scheduledTask.Id }, new { scheduledTask.Id });
        }

        /// <summary>
        /// DELETE api/scheduledTasks/{id}
        /// </summary>
        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(Guid id)
        {
            // The delete audit entry is prepared before the lookup so a missing task can be logged
            // as an error.
            var auditLog = new AuditLog() { AuditLogActionType = AuditLogActionType.Delete, HostAddress = this.GetRemoteIpAddressInt(), AuditLogDomain = AuditLogDomain.ScheduledTask };

            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.ScheduledTasks, PageId.Undefined, auditLog);

            var scheduledTask = await _context.ScheduledTasks
                .FirstOrDefaultAsync(x => x.Id == id);
            if (scheduledTask is null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            var userResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

            // The ownership helper runs with the audit entry before anything is removed.
            await UserHelper.IsTheUserChangingTheirOwnCreation(_context, user, scheduledTask.CreatedByUserId, userResponse, auditLog);

            // The dependent collections are queued for removal ahead of the task, and the single
            // SaveChangesAsync below writes all the deletions together.
            _context.ScheduledTaskProperties.RemoveRange(scheduledTask.ScheduledTaskProperties);
            _context.ScheduledDevices.RemoveRange(scheduledTask.ScheduledDevices);
            _context.ScheduledGroups.RemoveRange(scheduledTask.ScheduledGroups);

            _context.ScheduledTasks.Remove(scheduledTask);
            await _context.SaveChangesAsync();
            // The task name stays readable after the save because the entity object is still in
            // memory.
            auditLog.Details = scheduledTask.Name;
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            await _context.CreateAuditLogAsync(auditLog, user);
            return CreatedAtRoute("GetById", new { scheduledTask.Id }, new { scheduledTask.Id });
        }

        /// <summary>
        /// GET api/scheduledTasks/getSelectedDevices/{id}
        /// </summary>
        [HttpGet("getSelectedDevices/{id}")]
        public async Task<IActionResult> GetSelectedDevices(Guid id)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ScheduledTasks);
            // The ownership helper runs only when the task exists. For an unknown id the query
            // below finds no links and an empty list is returned with 200.
            var scheduledTask = await _context.ScheduledTasks.FirstOrDefaultAsync(x => x.Id == id);
            if (scheduledTask is not null)
            {
                var userResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
                await UserHelper.IsTheUserChangingTheirOwnCreation(_context, user, scheduledTask.CreatedByUserId, userResponse);
            }
            // Only device ids are returned, not device details.
            var result = await _context.ScheduledDevices.Where(x => x.ScheduledTaskId == id).Select(x => x.DeviceId).ToListAsync();
            return Ok(result);
        }

        /// <summary>
        /// GET api/scheduledTasks/getSelectedGroups/{id}
        /// </summary>
        [HttpGet("getSelectedGroups/{id}")]
        public async Task<IActionResult> GetSelectedGroups(Guid id)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ScheduledTasks);
            // Same pattern as the device list: ownership helper when the task exists, otherwise an
            // empty list of group ids.
            var scheduledTask = await _context.ScheduledTasks.FirstOrDefaultAsync(x => x.Id == id);
            if (scheduledTask is not null)
            {
                var userResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
                await UserHelper.IsTheUserChangingTheirOwnCreation(_context, user, scheduledTask.CreatedByUserId, userResponse);
            }
            var result = await _context.ScheduledGroups.Where(x => x.ScheduledTaskId == id).Select(x => x.GroupId).ToListAsync();
            return Ok(result);
        }

        /// <summary>
        /// POST api/scheduledTasks/checkLdapConnection
        /// </summary>
        [HttpPost("checkLdapConnection")]
        public async Task<IActionResult> CheckConnectionForLdap([FromBody] LdapUserDto ldapUser)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            // This audit entry is handed only to the invalid-input handler; the rest of this
            // action writes no audit log.
            var auditLog = new AuditLog() { HostAddress = this.GetRemoteIpAddressInt() };

            // Model validation is handled before the permission check, so invalid input goes
            // straight to the input-control helper's response.
            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            }

            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ScheduledTasks);
            bool isSucceeded = false;
            // Every path answers 200 with isSucceeded. A null body, an unknown server or a stopped
            // server all report false.
            if (ldapUser != null)
            {
                var server = await _context.ValvarelServers.FirstOrDefaultAsync(x => x.Id == ldapUser.ValvarelServerId);
                if (server is not null)
                {
                    // The decrypted password is set on the mapped DTO, so the server entity read
                    // from the context keeps its stored value.
                    ValvarelServerDto valvarelServerDto = _mapper.Map<ValvarelServerDto>(server);
                    if (valvarelServerDto is not null)
                    {
                        if (valvarelServerDto.Status != ServerProcessStatus.Stopped)
                        {
                            valvarelServerDto.Password = StringEncryptor.Decrypt(server.Password, "ENCRYPTION_KEY_PLACEHOLDER");
                            // The user's culture, or null when no user was found, is passed on to
                            // the connection check, and its Result becomes the reported outcome.
                            var checkLdapConnection = await LdapHelper.CheckLdapConnection(valvarelServerDto, user?.Culture);
                            isSucceeded = checkLdapConnection.Result;
                        }
                        else
                        {
                            isSucceeded = false;
                        }
                    }
                }
            }
            return Ok(new { isSucceeded });
        }

        /// <summary>
        /// Set state of ScheduledTask by id.
        /// </summary>
        [HttpPut("{id}/{state}/setTaskState")]
        public async Task<IActionResult> SetTaskState(Guid id, bool state)
        {
            var auditLog = new AuditLog() { HostAddress = this.GetRemoteIpAddressInt(), AuditLogDomain = AuditLogDomain.ScheduledTask };
            // The audit action follows the requested state: true logs an activation, false a
            // deactivation.
            auditLog.AuditLogActionType = state ? AuditLogActionType.Active : AuditLogActionType.Deactivate;
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.ScheduledTasks, PageId.Undefined, auditLog);

            // Properties are included because their end dates decide whether the task may be
            // switched on.
            var task = await _context.ScheduledTasks
                .Include(x => x.ScheduledTaskProperties).FirstOrDefaultAsync(x => x.Id == id);

            if (task is null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            var userResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

            await UserHelper.IsTheUserChangingTheirOwnCreation(_context, user, task.CreatedByUserId, userResponse, auditLog);

            // A task counts as expired when any of its properties has an end date before the
            // current UTC time. Example: EndDate yesterday with state true returns 400 with no
            // audit entry, while state false still deactivates it.
            bool isExpired = task.ScheduledTaskProperties.Any(x => x.EndDate is not null && x.EndDate < DateTime.UtcNow);

            if (isExpired && state)
            {
                return BadRequest();
            }

            // Only IsActive changes; properties and schedule fields are left as they are.
            task.IsActive = state;
            await _context.SaveChangesAsync();
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = task.Name;
            await _context.CreateAuditLogAsync(auditLog, user);
            return Ok();
        }

        /// <summary>
        /// Starts scheduled task work.
        /// </summary>
        [HttpPost("{id}/runImmediately")]
        public async Task<IActionResult> RunImmediately(Guid id)
        {
            var auditLog = new AuditLog() { AuditLogActionType = AuditLogActionType.Start, HostAddress = this.GetRemoteIpAddressInt(), AuditLogDomain = AuditLogDomain.ScheduledTask };

            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.ScheduledTasks, PageId.Undefined, auditLog);

            // Devices are loaded with their Device and Agents, alongside properties and groups,
            // before any work is queued from the task.
            var scheduledTask = await _context.ScheduledTasks
                .Include(x => x.ScheduledTaskProperties)
                .Include(x => x.ScheduledDevices)
                .ThenInclude(x => x.Device)
                .ThenInclude(x => x.Agents)
                .Include(x => x.ScheduledGroups)
                .FirstOrDefaultAsync(x => x.Id == id);

            // A missing task, or one whose property collection did not load, is logged as an error
            // and answered with 400.
            if (scheduledTask is null || scheduledTask.ScheduledTaskProperties == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest();
            }

            var userResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

            // The ownership helper runs with the audit entry before anything is queued.
            await UserHelper.IsTheUserChangingTheirOwnCreation(_context, user, scheduledTask.CreatedByUserId, userResponse, auditLog);

            // A task is treated as having a single property, and its first one drives the run.
            var prop = scheduledTask.ScheduledTaskProperties.FirstOrDefault();

            if (scheduledTask.ScheduledTaskProperties.Any())
            {
                // The flag is set on the tracked entity, so it is also persisted by the save
                // below.
                prop.StartImmediately = true;
                if (prop == null)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    return NoContent();
                }

                // Server-side property types (LDAP sync, LDAP user deletion, mail report and
                // script) are queued as a server task that also receives the requesting user's id.
                // Every other type goes to the agents.
                if (prop.ServerTaskPropertyType == ServerTaskPropertyType.LDAPUserSync
                           || prop.ServerTaskPropertyType == ServerTaskPropertyType.DeleteLdapUser
                           || prop.ServerTaskPropertyType == ServerTaskPropertyType.MailType
                           || prop.ServerTaskPropertyType == ServerTaskPropertyType.ExecuteScript)
                {
                    WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(1),
                        async () => await ScheduledTaskStarter.CreateServerTask(prop, prop.StartImmediately, user.Id));
                }
                else
                {
                    WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(1),
                        async () => await ScheduledTaskStarter.CreateAgentTasks(prop, prop.StartImmediately));
                }
            }

            var now = DateTime.UtcNow;
            // A task with no groups, no devices and no server task type answers 404, and its
            // LastRunTime is left unchanged.
            if (!scheduledTask.ScheduledGroups.Any() && !scheduledTask.ScheduledDevices.Any() && prop.ServerTaskType == ServerTaskType.Undefined)
            {
                return NotFound();
            }
            // The run time and the immediate-start flag are saved together, and the start is
            // logged as Information with the task name.
            scheduledTask.LastRunTime = now;
            await _context.SaveChangesAsync();
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = scheduledTask.Name;
            await _context.CreateAuditLogAsync(auditLog, user);
            return Ok();
        }
    }
}
