/*
 * Removable media scan options numbered 1–6 in one sequence, with 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum RemovableMediaScanType
{
    Undefined = 0,
    DoNotScan = 1,
    AutoScan = 2,
    AutoScanCancelWithPassword = 3,
    ShowOptions = 4,
    AllDrives = 5,
    RemovableDrives = 6
        
}
