/*
 * Holds an agent's new-agent flag and installed applications; the list starts empty, so readers
 * need no null check unless a caller assigns null.
 */
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class AgentApplicationsSnapshotV2
{
    public bool IsNewAgent { get; set; } = false;
    public ICollection<InstalledApplicationDto> InstalledApplications { get; set; } = new List<InstalledApplicationDto>();
}
