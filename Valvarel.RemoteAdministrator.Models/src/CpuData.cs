/*
 * Holds a snapshot of a CPU's brand, vendor and processor count, stamped with the time it changed;
 * DeviceCpu pairs two of these.
 */
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models;

public class CpuData
{
    public DateTime ChangeDate { get; set; }
    public string CpuBrand { get; set; }
    public string CpuVendor { get; set; }
    public int ProcessorCount { get; set; }
}
