/*
 * Carries device and group ids as nullable Guids, so a list may hold null entries, and both lists
 * start empty.
 */
using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class LogInformationDeviceAndGroupDto
{
    public List<Guid?> SelectedDevices { get; set; } = new List<Guid?>();

    public List<Guid?> SelectedGroups { get; set; } = new List<Guid?>();
}
