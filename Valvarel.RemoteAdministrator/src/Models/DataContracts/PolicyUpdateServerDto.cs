/*
 * Lists update server addresses as wrapper objects; the list starts empty, and each Address stays
 * null until it is set.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    using System.Collections.Generic;

    public class UpdateServerAddress
    {
        public string Address { get; set; }
    }

    public class PolicyUpdateServerDto
    {
        public List<UpdateServerAddress> UpdateServers { get; set; } = new List<UpdateServerAddress>();
    }
}
