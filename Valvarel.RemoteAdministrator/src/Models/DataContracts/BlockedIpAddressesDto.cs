using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// A blocked IP address as the console's IP block list sends and shows it: the address and its
    /// description when one is blocked; the list also shows the id (which unblocking takes) and when.
    /// </summary>
    public class BlockedIpAddressesDto
    {
        public Guid Id { get; set; }
        public string IpAddress { get; set; }
        public string Description { get; set; }
        public DateTime? BlockTime { get; set; }
    }
}
