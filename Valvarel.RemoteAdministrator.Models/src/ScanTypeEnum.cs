/*
 * Scan kinds numbered 1–5, with 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum ScanTypeEnum
{
    Undefined = 0,
    Custom = 1,
    RealTime = 2,
    Removable = 3,
    Quick = 4,
    Full = 5,
}
