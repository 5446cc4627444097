/*
 * Gives a reduced view of a process list entry: its id, description and process text.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class LinuxProcesslistEntryMiniDto
{
	public Guid Id { get; set; }

	public string Description { get; set; }

	public string Process { get; set; }
}
