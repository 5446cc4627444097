/*
 * Reports device group moves as a list of DevicesInfo records. Each record holds the device and
 * user names, the old and new group names, the old group id and the change time.
 */
using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class MoveDeviceToGroupDto
{
	public List<DevicesInfo> DevicesInfo { get; set; }
}

public class DevicesInfo
{
	public string DeviceName { get; set; }

	public string UserName { get; set; }

	public string OldGroup { get; set; }

	public Guid? OldGroupId { get; set; }

	public string NewGroup { get; set; }

	public DateTime ChangeTime { get; set; }
}
