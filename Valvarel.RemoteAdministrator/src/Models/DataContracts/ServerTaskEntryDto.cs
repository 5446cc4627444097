/*
 * Carries one keyed value recorded for a server task, together with its entry type, the owning
 * task's id and when it was created.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
	/// <summary>
	/// DataContract object for ServerTaskEntry
	/// </summary>
	public class ServerTaskEntryDto
	{
		public ServerTaskEntryDto()
		{
		}
		public string Key { get; set; }

		public string Value { get; set; }

		public ServerTaskEntryType Type { get; set; }
		
		public Guid ServerTaskId { get; set; }

		public DateTime CreationTime { get; set; }

		public class ServerTaskEntryDtoProfile : AutoMapper.Profile
		{
			public ServerTaskEntryDtoProfile()
			{
				// No member is configured by hand, so each property is filled by AutoMapper's name
				// matching.
				CreateMap<ServerTaskEntry, ServerTaskEntryDto>();
			}
		}
	}
}
