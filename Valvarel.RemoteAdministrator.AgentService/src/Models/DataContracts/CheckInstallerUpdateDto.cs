/*
 * Reports whether an installer update exists and its version string.
 */
namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class CheckInstallerUpdateDto
    {
        public bool IsUpdateExist { get; set; }

        public string Version { get; set; }
    }
}
