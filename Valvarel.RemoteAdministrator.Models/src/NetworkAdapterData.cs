/*
 * Holds one network adapter's name, IP address and MAC address, with the time of change and a
 * hardware status.
 */
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models;

public class NetworkAdapterData
{
    public string Name { get; set; }
    public string IpAddress { get; set; }
    public DateTime ChangeDate { get; set; }
    public string Mac { get; set; }
    public HardwareDataStatus HardwareDataStatus { get; set; }
}
