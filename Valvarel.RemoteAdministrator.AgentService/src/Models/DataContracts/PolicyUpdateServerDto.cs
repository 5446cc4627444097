/*
 * Holds a list of update server addresses; UpdateServerAddress has no constructor, unlike the
 * other entry types, so Address stays null until assigned.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class UpdateServerAddress
    {
        public string Address { get; set; }
    }
    public class PolicyUpdateServerDto
    {
        public System.Collections.Generic.List<UpdateServerAddress> UpdateServers { get; set; } = new System.Collections.Generic.List<UpdateServerAddress>();
    }
}
