/*
 * Entity for a cluster node's name, host address, secret and last-seen time; as a plain IEntity it
 * gets no timestamps on save.
 */
using System;
namespace Valvarel.RemoteAdministrator.Models
{
    public class ClusterNode : IEntity
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string? Description { get; set; }
        public string HostAddress { get; set; }
        public string Secret { get; set; }
        public DateTime LastSeenTime { get; set; }
    }
}
