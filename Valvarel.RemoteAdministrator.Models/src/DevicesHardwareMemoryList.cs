/*
 * Wraps a list of per-device hardware snapshots to pass as one object.
 */
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models;

public class DevicesHardwareMemoryList
{
    public List<DeviceMemory> Devices { get; set; }
}
