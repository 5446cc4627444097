/*
 * Pairs a device's platform with the ids of its agents for task targeting, and maps both
 * scheduled-device rows and devices into that shape.
 */
using AutoMapper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
	public class TaskDeviceDto
	{
		public DevicePlatform PlatformType { get; set; }
		public List<Guid> AgentIds { get; set; } = new List<Guid>();
	}

	public class TaskDeviceDtoProfile : Profile
	{
		public TaskDeviceDtoProfile()
		{
			// For ScheduledDevice both values come through its Device navigation; for Device the
			// platform maps by name.
			CreateMap<ScheduledDevice, TaskDeviceDto>()
				.ForMember(x => x.PlatformType, opt => opt.MapFrom(o => o.Device.PlatformType))
				.ForMember(x => x.AgentIds, opt => opt.MapFrom(o => o.Device.Agents.Select(a => a.Id)));

			CreateMap<Device, TaskDeviceDto>()
				.ForMember(x => x.AgentIds, opt => opt.MapFrom(o => o.Agents.Select(a => a.Id)));
		}
	}
}
