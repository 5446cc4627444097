/*
 * A summary view of a scheduled task. ScheduledTaskDtoProfile derives UserName, Properties, Status
 * and the two assignment counts, and the other members map by name.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class ScheduledTaskDto
{
    public string Name { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public string UserName { get; set; }
    public Guid Id { get; set; }
    public AgentTaskState State { get; set; }
    public bool IsActive { get; set; }
    public DateTime LastRunTime { get; set; }
    public ScheduledTaskStatus Status { get; set; }
    public IEnumerable<ScheduledTaskPropertyDto> Properties { get; set; }
    public int AssignedDevices { get; set; }
    public int AssignedGroups { get; set; }
}
