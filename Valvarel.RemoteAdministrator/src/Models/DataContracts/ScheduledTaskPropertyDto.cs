/*
 * A transfer copy of one scheduled task property, built field by field from a
 * ScheduledTaskProperty by its constructor. ScheduledTaskDtoProfile uses that constructor to fill
 * a task's Properties. It describes the schedule timing, the agent or server task to run, the
 * report options, the threat thresholds, and the follow-up tasks for success and failure. No
 * method here maps a DTO back onto the entity, so changes made to an instance stay in the DTO.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class ScheduledTaskPropertyDto
{
    /// <summary>
    /// Lets deserializers and model binders create an empty instance.
    /// </summary>
    public ScheduledTaskPropertyDto()
    {
    }

    /// <summary>
    /// Requires a non-null source. Every value is copied directly, with no defaults or checks, so
    /// unset entity fields arrive here unchanged.
    /// </summary>
    public ScheduledTaskPropertyDto(ScheduledTaskProperty source)
    {
        TaskType = source.TaskType;
        TimeType = source.TimeType;
        StartDate = source.StartDate;
        WeekType = source.WeekType;
        EventType = source.EventType;
        EndDate = source.EndDate;
        Hour = source.Hour;
        Minute = source.Minute;
        Day = source.Day;
        IsEnd = source.IsEnd;
        StartImmediately = source.StartImmediately;
        ServerTaskType = source.ServerTaskType;
        ReportType = source.ReportType;
        ReportTypes = source.ReportTypes;
        ServerTaskPropertyJson = source.ServerTaskPropertyJson;
        ServerTaskPropertyType = source.ServerTaskPropertyType;
        Arguments = source.Arguments;
        AppName = source.AppName;
        ReportExportType = source.ReportExportType;
        ThreatDetectionMinute = source.ThreatDetectionMinute;
        ThreatCount = source.ThreatCount;
        WhenTaskSucceedValue = source.WhenTaskSucceedValue;
        WhenTaskFailedValue = source.WhenTaskFailedValue;
        ArgumentsForWhenSuccess = source.ArgumentsForWhenSuccess;
        ArgumentsForWhenFailed = source.ArgumentsForWhenFailed;
    }

    public DateTime StartDate { get; set; }
    public AgentTaskType TaskType { get; set; }
    public TimeType TimeType { get; set; }
    public ScheduledWeekType WeekType { get; set; }
    public ScheduledEventType EventType { get; set; }

    public bool StartImmediately { get; set; }
    /// <summary>
    /// IsEnd and EndDate are copied separately, and nothing here keeps one consistent with the
    /// other.
    /// </summary>
    public bool IsEnd { get; set; }
    public DateTime? EndDate { get; set; }
    public int Hour { get; set; }
    public int Minute { get; set; }
    public int Day { get; set; }
    public ServerTaskType ServerTaskType { get; set; }
    public ReportType ReportType { get; set; }
    /// <summary>
    /// A string copied unchanged next to the single ReportType enum; nothing here parses it.
    /// </summary>
    public string ReportTypes { get; set; }
    public string AppName { get; set; }
    public ReportExportType ReportExportType { get; set; }
    /// <summary>
    /// Raw JSON text passed through without parsing, with ServerTaskPropertyType carried beside it.
    /// </summary>
    public string ServerTaskPropertyJson { get; set; }
    public ServerTaskPropertyType ServerTaskPropertyType { get; set; }
    public string Arguments { get; set; }
    public int ThreatCount { get; set; }
    public int ThreatDetectionMinute { get; set; }
    public AgentTaskType WhenTaskSucceedValue { get; set; }
    public AgentTaskType WhenTaskFailedValue { get; set; }
    public string ArgumentsForWhenSuccess { get; set; }
    public string ArgumentsForWhenFailed { get; set; }
}
