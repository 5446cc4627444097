/*
 * Describes a task's argument string and, for a successful and for a failed outcome, which
 * AgentTaskType value and argument string go with it.
 */
using Valvarel.RemoteAdministrator.Models;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class ScheduledTaskArgumentDto
    {
        public bool IsScheduledTask { get; set; }
        public string Arguments { get; set; }
        public AgentTaskType WhenTaskSucceedValue { get; set; }
        public AgentTaskType WhenTaskFailedValue { get; set; }
        public string ArgumentsForWhenSuccess { get; set; }
        public string ArgumentsForWhenFailed { get; set; }
    }
}
