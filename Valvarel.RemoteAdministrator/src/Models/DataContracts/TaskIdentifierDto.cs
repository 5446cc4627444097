using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
	/// <summary>
	/// DataContract object for AgentTask
	/// </summary>
	public class TaskIdentifierDto
	{
		/// <summary>
		/// Carries only the task id for requests that address a task.
		/// </summary>
		public Guid TaskId { get; set; }
	}
}
