/*
 * Carries two addresses: the remote administration server and the agent server.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class RemoteAdminDetailDto
    {
        public string RemoteServerAddress { get; set; }

        public string AgentServerAddress { get; set; }
    }
}
