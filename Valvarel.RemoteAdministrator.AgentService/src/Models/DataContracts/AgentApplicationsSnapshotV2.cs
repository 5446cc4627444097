/*
 * Carries a device's installed-application list together with whether the reporting agent is new,
 * as one payload.
 */
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class AgentApplicationsSnapshotV2
    {
        public bool IsNewAgent { get; set; }
        public ICollection<InstalledApplicationDto> InstalledApplications { get; set; } = [];
    }
}
