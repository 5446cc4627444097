namespace Valvarel.RemoteAdministrator.Models;

/// <summary>
/// A report criteria attached to a scheduled task.
/// </summary>
public class ScheduledTaskReport
{
    public Guid Id { get; set; }

    public DateTime CreationTime { get; set; }

    public Guid ScheduledTaskId { get; set; }

    public virtual ReportCriteria MainReportCriterias { get; set; }
}
