/*
 * Carries one Linux process entry with its description and the device and group ids it applies to,
 * and both id lists start empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class LinuxProcessEntryDto
{
    public Guid Id { get; set; }

    public string Description { get; set; }

    public string LinuxProcess { get; set; }

    public List<Guid> SelectedDevices { get; set; } = new List<Guid>();

    public List<Guid> SelectedGroups { get; set; } = new List<Guid>();
}
