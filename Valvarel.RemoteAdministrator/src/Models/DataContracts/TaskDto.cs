/*
 * Summarizes one agent task for listing: its id, type, state, device count, queue, start and
 * finish times, and the user name and id attached to it.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
	/// <summary>
	/// DataContract object for AgentTask
	/// </summary>
	public class TaskDto
	{
		public Guid Id { get; set; }

		public AgentTaskType Type { get; set; }

		public AgentTaskState State { get; set; }

		public int DeviceCount { get; set; }


		/// <summary>
		/// The three times are nullable, so a stage not yet reached can stay null.
		/// </summary>
		public DateTime? QueuedTime { get; set; }

		public DateTime? StartTime { get; set; }

		public DateTime? FinishTime { get; set; }

		public string UserName { get; set; }

		public Guid? UserId { get; set; }
	}
}
