/*
 * A flat record of the settings for one scheduled task. It covers timing (start date, optional end
 * date, hour, minute, day, week and event type) and the work to run (agent or server task type,
 * report settings, arguments). It also holds the follow-up task types, each with its own
 * arguments, for success and for failure. It links to its parent through ScheduledTaskId and
 * carries the ITrackableEntity audit fields.
 */
using Valvarel.RemoteAdministrator.Models.DataContracts;
using System;

namespace Valvarel.RemoteAdministrator.Models
{
    public class ScheduledTaskProperty : ITrackableEntity
    {
        public Guid Id { get; set; }
        public DateTime CreationTime { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public DateTime ModificationTime { get; set; }
        public Guid? ModifedByUserId { get; set; }
        public Guid ScheduledTaskId { get; set; }
        public string Name { get; set; }
        public DateTime StartDate { get; set; }
        public AgentTaskType TaskType { get; set; }
        public ServerTaskType ServerTaskType { get; set; }
        public ReportType ReportType { get; set; }
        public string ReportTypes { get; set; }
        public string AppName { get; set; }
        public ReportExportType ReportExportType { get; set; }
        public ServerTaskPropertyType ServerTaskPropertyType { get; set; }
        public string ServerTaskPropertyJson { get; set; }
        public TimeType TimeType { get; set; }
        public ScheduledWeekType WeekType { get; set; }
        public ScheduledEventType EventType { get; set; }
        public bool StartImmediately { get; set; }
        public bool IsEnd { get; set; }
        /// <summary>
        /// Nullable, so a record can be stored with no end date at all.
        /// </summary>
        public DateTime? EndDate { get; set; }
        public int Hour { get; set; }
        public int Minute { get; set; }
        public int ThreatCount { get; set; }
        public int ThreatDetectionMinute { get; set; }
        public AgentTaskType WhenTaskSucceedValue { get; set; }
        public AgentTaskType WhenTaskFailedValue { get; set; }
        public int Day { get; set; }
        public string Arguments { get; set; }
        public string ArgumentsForWhenSuccess { get; set; }
        public string ArgumentsForWhenFailed { get; set; }
        /// <summary>
        /// The owning task; ScheduledTaskId above holds its key.
        /// </summary>
        public virtual ScheduledTask ScheduledTask { get; set; }
    }
}
