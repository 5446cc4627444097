/*
 * Records one unit of an AgentTask as run for a single agent or user: its type, arguments, state,
 * progress, and the times it was queued, started, finished or cancelled.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models;

public class AgentSubtask : ITrackableEntity
{
    public Guid Id { get; set; }
    public DateTime CreationTime { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime ModificationTime { get; set; }
    public Guid? ModifedByUserId { get; set; }

    /// <summary>
    /// The agent and user links are both nullable, but TaskId is required, so every subtask belongs
    /// to exactly one AgentTask.
    /// </summary>
    public Guid? AgentId { get; set; }
    public virtual Agent Agent { get; set; }

    public Guid? UserId { get; set; }
    public virtual User User { get; set; }

    public Guid TaskId { get; set; }
    public AgentTask Task { get; set; }

    public AgentTaskType Type { get; set; }

    public string Arguments { get; set; }

    public AgentTaskState State { get; set; }

    /// <summary>
    /// These times are not nullable, so a stage that was never reached holds DateTime.MinValue
    /// rather than null.
    /// </summary>
    public DateTime QueuedTime { get; set; }

    public DateTime StartTime { get; set; }

    public DateTime FinishTime { get; set; }

    public DateTime CancellationRequestedTime { get; set; }

    public DateTime CancelledTime { get; set; }

    public int Progress { get; set; }

    public bool IsScheduledTask { get; set; }

    public string DeviceName { get; set; }
}
