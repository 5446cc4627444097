/*
 * Holds the old and new values of one memory or storage figure, the change time, the amount of
 * change and a status.
 */
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models;

public class MemoryData
{
    public string Name { get; set; }
    public long? OldData { get; set; }
    public long? NewData { get; set; }
    public DateTime ChangeDate { get; set; }
    public long? AmountOfChange { get; set; }
    public HardwareDataStatus HardwareDataStatus { get; set; }
}
