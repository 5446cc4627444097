/*
 * Bundles an installer, its deployment and a deployment checker status for scheduling an update,
 * with Culture defaulting to "tr".
 */
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models
{
    public class ScheduleUpdateInstaller
    {
        public InstallerDto InstallerDto { get; set; }
        public Deployment Deployment { get; set; }
        public DeploymentCheckerStatus DeploymentCheckerStatus { get; set; }
        public string Culture { get; set; } = "tr";
    }
}
