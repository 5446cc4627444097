/*
 * Asks to move devices to GroupId, optionally naming the old group, with an IsAllSelected flag
 * alongside the listed devices.
 */
using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class MoveDeviceDto
{
    public Guid GroupId { get; set; }

    public Guid? OldGroupId { get; set; }

    public bool IsAllSelected { get; set; }

    public List<Guid> SelectedDevices { get; set; } = new List<Guid>();
}
