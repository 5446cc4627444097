/*
 * Names an exclusion and lists the device and group ids it covers; both lists are null until
 * assigned.
 */
using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class ExcludedInfo
{
    public string ExcludeName { get; set; }
    public List<Guid> SelectedDevices { get; set; }
    public List<Guid> SelectedGroups { get; set; }
}
