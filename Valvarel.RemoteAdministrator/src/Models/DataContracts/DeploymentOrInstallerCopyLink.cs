/*
 * Identifies a deployment or installer by id, with optional receiver information.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class DeploymentOrInstallerCopyLink
    {
        public Guid Id { get; set; }
        public ReceiverInformation? ReceiverInformation { get; set; }
    }
}
