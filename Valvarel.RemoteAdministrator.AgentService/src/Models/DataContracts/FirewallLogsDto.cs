/*
 * Wraps a collection of firewall log entries; Entries is null until assigned.
 */
namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    using System.Collections.Generic;
    using Valvarel.RemoteAdministrator.Models.DataContracts;

    public class FirewallLogsDto
    {
        public ICollection<FirewallLogDto> Entries { get; set; }
    }
}
