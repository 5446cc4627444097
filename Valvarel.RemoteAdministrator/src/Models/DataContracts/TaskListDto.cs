/*
 * Describes one agent subtask for task-detail lists: its state and timing, progress, and the
 * device it ran on, with an AutoMapper profile that builds it from AgentSubtask.
 */
using AutoMapper;
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
	/// <summary>
	/// DataContract object for AgentSubTask
	/// </summary>
	public class TaskListDto
	{
		public Guid Id { get; set; }
		public Guid AgentId { get; set; }
		public AgentTaskType Type { get; set; }

		public AgentTaskState State { get; set; }

		public DateTime? QueuedTime { get; set; }

		public DateTime? StartTime { get; set; }

		public DateTime? FinishTime { get; set; }

		public int Progress { get; set; }

		public string DeviceName { get; set; }

		public Guid DeviceId { get; set; }
		public string Password { get; set; }
		public string Location { get; set; }
		public Guid? UniqueId { get; set; }
	}

	public class TaskListDtoProfile : Profile
	{
		public TaskListDtoProfile()
		{
			// DeviceName prefers the subtask's own DeviceName, then the agent's device name, then
			// an empty string; DeviceId falls back to Guid.Empty without an agent; Password copies
			// Arguments only for ForceSystemUninstall tasks and is empty otherwise.
			CreateMap<AgentSubtask, TaskListDto>()
				.ForMember(x => x.DeviceName, prop => prop.MapFrom(p => p.DeviceName != null ? p.DeviceName : (p.Agent != null && p.Agent.Device.Name != null ? p.Agent.Device.Name : "")))
				.ForMember(x => x.DeviceId, prop => prop.MapFrom(o => o.Agent != null && o.Agent.DeviceId != null ? o.Agent.DeviceId : Guid.Empty))
				.ForMember(x => x.Password, prop => prop.MapFrom(o => o.Type == AgentTaskType.ForceSystemUninstall ? o.Arguments : ""))
				.ForMember(x => x.Location, prop => prop.MapFrom(o => o.DeviceLocation))
				.ForMember(x => x.UniqueId, prop => prop.MapFrom(o => o.DeviceUniqueId));
		}
	}
}
