/*
 * A plain data object carrying two Guid identifiers, Id and AgentId.
 */
using System;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public class AgentSubTaskRedisDto
    {
        public Guid Id { get; set; }
        public Guid AgentId { get; set; }
    }
}
