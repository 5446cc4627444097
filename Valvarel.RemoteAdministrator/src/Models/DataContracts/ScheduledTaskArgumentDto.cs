/*
 * Holds a task's arguments, and the follow-up task types with their own arguments to run when the
 * task succeeds or fails.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class ScheduledTaskArgumentDto
{
    public bool IsScheduledTask { get; set; }
    public string Arguments { get; set; }
    public AgentTaskType WhenTaskSucceedValue { get; set; }
    public AgentTaskType WhenTaskFailedValue { get; set; }
    public string ArgumentsForWhenSuccess { get; set; }
    public string ArgumentsForWhenFailed { get; set; }
}
