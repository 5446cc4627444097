/*
 * One removable-media event as an agent reports it: the active user, the drive's identity, the
 * added and removed times, the control type, the status and the network adapters. NetworkAdapters
 * starts as an empty list, so callers can add to it without a null check.
 */
using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class ExternalMediaEntryDto
{
    public string ActiveUser { get; set; }
    public Guid LogId { get; set; }
    public DateTime AddedDate { get; set; }
    public string DriveSerialNumber { get; set; }
    public string DriveName { get; set; }
    public string Vendor { get; set; }
    public string Model { get; set; }
    public ExternalMediaControlType ControlType { get; set; }
    public DateTime RemovedDate { get; set; }
    public MediaStatusType MediaStatus { get; set; }
    public ICollection<NetworkAdapterDto> NetworkAdapters { get; set; } = new List<NetworkAdapterDto>();
}
