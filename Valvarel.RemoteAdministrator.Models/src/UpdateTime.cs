/*
 * Update timing choices numbered 1–6, with 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum UpdateTime
{
    Undefined = 0,
    Instantly = 1,
    Daily = 2,
    Hour = 3,
    Day = 4,
    Week = 5,
    Mounth = 6,
}
