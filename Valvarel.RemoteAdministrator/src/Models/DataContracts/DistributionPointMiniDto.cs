/*
 * Holds a distribution point's id, optional group id and host address, with no behaviour.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class DistributionPointMiniDto
    {
        public Guid Id { get; set; }
        public Guid? GroupId { get; set; }
        public string HostAddress { get; set; }
    }
}
