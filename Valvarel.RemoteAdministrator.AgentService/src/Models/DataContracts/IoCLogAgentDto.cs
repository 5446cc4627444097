/*
 * Wraps a collection of IoC log entries; Entries is null until assigned.
 */
namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    using System.Collections.Generic;
    using Valvarel.RemoteAdministrator.Models.DataContracts;

    public class IoCLogAgentDto
    {
        public ICollection<IoCLogDto> Entries { get; set; }
    }
}
