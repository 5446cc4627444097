/*
 * Copies an agent subtask's identity, ownership, type, arguments, state, timestamps and progress
 * into a flat object. The copy constructor reads each field straight across, so its output mirrors
 * the entity at the moment of the call.
 */
using System;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class AgentSubtaskDto
    {
        /// <summary>
        /// Leaves all fields at defaults: Guid.Empty ids, DateTime.MinValue times and zero
        /// progress.
        /// </summary>
        public AgentSubtaskDto()
        {
        }

        /// <summary>
        /// A null agentSubtask throws NullReferenceException on the first read.
        /// </summary>
        public AgentSubtaskDto(AgentSubtask agentSubtask)
        {
            Id = agentSubtask.Id;
            CreationTime = agentSubtask.CreationTime;
            CreatedByUserId = agentSubtask.CreatedByUserId;
            ModificationTime = agentSubtask.ModificationTime;
            ModifedByUserId = agentSubtask.ModifedByUserId;
            // AgentId is nullable on the entity but not here; .Value throws
            // InvalidOperationException when the entity has no agent, so the subtask must carry
            // one.
            AgentId = agentSubtask.AgentId.Value;
            UserId = agentSubtask.UserId;
            TaskId = agentSubtask.TaskId;
            Type = agentSubtask.Type;
            Arguments = agentSubtask.Arguments;
            State = agentSubtask.State;
            QueuedTime = agentSubtask.QueuedTime;
            StartTime = agentSubtask.StartTime;
            FinishTime = agentSubtask.FinishTime;
            CancellationRequestedTime = agentSubtask.CancellationRequestedTime;
            CancelledTime = agentSubtask.CancelledTime;
            Progress = agentSubtask.Progress;
            IsScheduledTask = agentSubtask.IsScheduledTask;
        }

        public Guid Id { get; set; }

        public DateTime CreationTime { get; set; }

        public Guid? CreatedByUserId { get; set; }

        public DateTime ModificationTime { get; set; }

        public Guid? ModifedByUserId { get; set; }

        public Guid AgentId { get; set; }

        public Guid? UserId { get; set; }

        public Guid TaskId { get; set; }

        public AgentTaskType Type { get; set; }

        /// <summary>
        /// Passed through as an unparsed string.
        /// </summary>
        public string Arguments { get; set; }

        public AgentTaskState State { get; set; }

        public DateTime QueuedTime { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime FinishTime { get; set; }

        public DateTime CancellationRequestedTime { get; set; }

        public DateTime CancelledTime { get; set; }

        public int Progress { get; set; }

        public bool IsScheduledTask { get; set; }
    }
}
