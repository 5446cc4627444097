using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Helpers
{
    /// <summary>
    /// Starts the work of scheduled tasks: the agent task for the agents of their devices and
    /// groups, or their server task (a report sent by mail). StartDueTasks runs once a minute from
    /// the console server's start and starts every active task whose time has come.
    /// </summary>
    public static class ScheduledTaskStarter
    {
        private static ValvarelDbContext NewContext()
        {
            var optionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
            optionsBuilder.UseCustomContextOptionBuilder(ValvarelWebHost.ConnectionString());
            return new ValvarelDbContext(optionsBuilder.Options);
        }

        /// <summary>
        /// Starts each active scheduled task that is due now and records the run in LastRunTime.
        /// </summary>
        public static async Task StartDueTasks()
        {
            using var dbContext = NewContext();
            var now = DateTime.UtcNow;
            var tasks = await dbContext.ScheduledTasks
                .Include(x => x.ScheduledTaskProperties)
                .Include(x => x.ScheduledDevices)
                .Include(x => x.ScheduledGroups)
                .Where(x => x.IsActive).ToListAsync();

            foreach (var task in tasks)
            {
                var prop = task.ScheduledTaskProperties.FirstOrDefault();
                if (prop == null || !IsDue(prop, task.LastRunTime, now))
                    continue;

                task.LastRunTime = now;
                await dbContext.SaveChangesAsync();

                if (task.ScheduledDevices.Any() || task.ScheduledGroups.Any())
                    await CreateAgentTasks(prop, true);
                else if (prop.ServerTaskPropertyType != ServerTaskPropertyType.Undefined)
                    await CreateServerTask(prop, true, task.CreatedByUserId);
            }
        }

        /// <summary>
        /// Whether a task of this property, last run at lastRunTime, is due at now (UTC). Hours and
        /// minutes are UTC, but for an Hour (every so many hours) task, where they are the period.
        /// A task before its start date or after its end date is never due.
        /// </summary>
        internal static bool IsDue(ScheduledTaskProperty prop, DateTime lastRunTime, DateTime now)
        {
            if (prop.StartDate.ToUniversalTime() > now || (prop.EndDate != null && prop.EndDate.Value.ToUniversalTime() < now))
                return false;

            var timeOfDayPassed = now.TimeOfDay >= new TimeSpan(prop.Hour, prop.Minute, 0);
            var notRunToday = lastRunTime.Date < now.Date;
            switch (prop.TimeType)
            {
                case TimeType.OneTime:
                    return lastRunTime < prop.StartDate.ToUniversalTime();
                case TimeType.Hour:
                    var period = new TimeSpan(prop.Hour, prop.Minute, 0);
                    return now - lastRunTime >= (period > TimeSpan.Zero ? period : TimeSpan.FromHours(1));
                case TimeType.Hourly:
                    return now - lastRunTime >= TimeSpan.FromHours(1);
                case TimeType.Day:
                case TimeType.DailyAt:
                    return timeOfDayPassed && notRunToday;
                case TimeType.PeriodInDays:
                    return timeOfDayPassed && now.Date - lastRunTime.Date >= TimeSpan.FromDays(Math.Max(prop.Day, 1));
                case TimeType.Week:
                    var day = now.DayOfWeek;
                    var isDay = prop.WeekType switch
                    {
                        ScheduledWeekType.Weekdays => day != DayOfWeek.Saturday && day != DayOfWeek.Sunday,
                        ScheduledWeekType.Weekend => day == DayOfWeek.Saturday || day == DayOfWeek.Sunday,
                        _ => (int)day == (int)prop.WeekType
                    };
                    return isDay && timeOfDayPassed && notRunToday;
                case TimeType.Month:
                    return now.Day == prop.Day && timeOfDayPassed && notRunToday;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Queues the property's agent task for every agent on the scheduled task's devices and on
        /// the devices of its groups and their subgroups. Nothing is done unless startImmediately
        /// is set: otherwise StartDueTasks starts it at its time.
        /// </summary>
        public static async Task CreateAgentTasks(ScheduledTaskProperty prop, bool startImmediately)
        {
            if (prop == null || !startImmediately)
                return;

            using var dbContext = NewContext();
            var task = await dbContext.ScheduledTasks
                .Include(x => x.ScheduledDevices)
                .Include(x => x.ScheduledGroups)
                .FirstOrDefaultAsync(x => x.Id == prop.ScheduledTaskId);
            if (task == null)
                return;

            var deviceIds = task.ScheduledDevices.Select(x => x.DeviceId).ToList();
            var groupIds = ExpressionHelper.GetGroupIdsWithChildren(dbContext, task.ScheduledGroups.Select(x => x.GroupId));
            var agentIds = await dbContext.Agents
                .Where(x => deviceIds.Contains(x.DeviceId) || groupIds.Contains(x.Device.GroupId))
                .Select(x => x.Id).Distinct().ToArrayAsync();
            if (agentIds.Length == 0)
                return;

            var value = new TaskSubmissionDto { Type = prop.TaskType, Parameters = prop.Arguments };
            await TaskHelper.InsertTaskInternal(dbContext, null, value, agentIds, task.CreatedByUserId);
        }

        /// <summary>
        /// Starts the property's server task: a report (ReportType) in its export type, mailed to
        /// the receivers stored with it. Nothing is done unless startImmediately is set.
        /// </summary>
        public static async Task CreateServerTask(ScheduledTaskProperty prop, bool startImmediately, Guid? userId = null)
        {
            if (prop == null || !startImmediately || prop.ServerTaskPropertyType != ServerTaskPropertyType.MailType)
                return;

            using var dbContext = NewContext();
            var scheduledTask = await dbContext.ScheduledTasks.FirstOrDefaultAsync(x => x.Id == prop.ScheduledTaskId);
            var id = userId ?? scheduledTask?.CreatedByUserId;
            var user = await dbContext.Users.Include(x => x.PermittedGroups).FirstOrDefaultAsync(x => x.Id == id);
            if (user == null)
                return;

            var customReportDto = new CustomReportDto
            {
                ReportExportType = prop.ReportExportType,
                ReceiverInformation = JsonConvert.DeserializeObject<ReceiverInformation>(prop.ServerTaskPropertyJson ?? "{}"),
                SelectedGroups = user.PermittedGroups.Select(x => x.GroupId).ToList()
            };
            var serverTask = await TaskHelper.GetServerTaskValue(dbContext, user, prop.ReportType, false, prop.ReportExportType, true);
            await TaskHelper.CreateReport(new ReportCreation(serverTask, prop.ReportType, customReportDto), user);
        }
    }
}
