using Valvarel.RemoteAdministrator.Models;
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// Bundles the target device, agent edition, language and server needed to build one installer.
    /// DistPointAddress is the only optional input.
    /// </summary>
    public class LansaRaInstallerDto
    {
        public Device Device { get; set; }
        public AgentType AgentType { get; set; }
        public Language Language { get; set; }
        public ValvarelServer ValvarelServer { get; set; }
        public string? DistPointAddress { get; set; }
    }
}
