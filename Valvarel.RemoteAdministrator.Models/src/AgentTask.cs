/*
 * Pairs a task type and its argument string with the AgentSubtask rows linked to it. The
 * constructor starts Subtasks as an empty list so that a new task can collect subtasks at once.
 */
using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models;

public class AgentTask : ITrackableEntity
{
    public AgentTask()
    {
        Subtasks = new List<AgentSubtask>();
    }

    public Guid Id { get; set; }
    public DateTime CreationTime { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime ModificationTime { get; set; }
    public Guid? ModifedByUserId { get; set; }

    public AgentTaskType Type { get; set; }

    public string Arguments { get; set; }

    public ICollection<AgentSubtask> Subtasks { get; set; }
}
