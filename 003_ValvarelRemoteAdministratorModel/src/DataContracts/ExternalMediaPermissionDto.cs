using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

/// <summary>
/// A request for external media permission, with messages from both the agent and the admin.
/// </summary>
public class ExternalMediaPermissionDto
{
    public string ActiveUser { get; set; }
    public Guid UniqueId { get; set; }
    public DateTime AddedDate { get; set; }
    public string DriveSerialNumber { get; set; }
    public string DriveName { get; set; }
    public string Vendor { get; set; }
    public string Model { get; set; }
    public ExternalMediaControlType ControlType { get; set; }
    public MediaStatusType MediaStatus { get; set; }
    public string AgentMessage { get; set; }
    public string AdminMessage { get; set; }
    public ICollection<NetworkAdapterDto> NetworkAdapters { get; set; } = new List<NetworkAdapterDto>();
}
