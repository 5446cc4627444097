/*
 * Pairs the previous and current CPU snapshot of one device.
 */
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models;

public class DeviceCpu
{
    public CpuData OldData { get; set; }
    public CpuData NewData { get; set; }
}
