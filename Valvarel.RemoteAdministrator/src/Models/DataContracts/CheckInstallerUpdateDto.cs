/*
 * Reports whether an installer update exists and its version.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class CheckInstallerUpdateDto
    {
        public bool IsUpdateExist { get; set; }
        public string Version { get; set; }
    }
}
