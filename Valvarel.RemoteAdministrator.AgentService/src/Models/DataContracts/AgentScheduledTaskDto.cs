/*
 * Flattens one scheduled task for an agent: its id, task and event type, start and end window,
 * active flag and raw argument string, filled by AgentScheduledTaskDtoProfile.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class AgentScheduledTaskDto
    {
        public Guid ScheduledTaskId { get; set; }
        public AgentTaskType TaskType { get; set; }
        public ScheduledEventType EventType { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public bool IsEnd { get; set; }
        public long StartDateLong { get; set; }
        public long EndDateLong { get; set; }
        public bool IsActive { get; set; }
        public string Arguments { get; set; }
    }
}
