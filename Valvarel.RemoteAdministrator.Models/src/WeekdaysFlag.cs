/*
 * Day bits from Sunday 1 to Saturday 64 without [Flags]; for example, Monday|Friday is 34.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum WeekdaysFlag
{
    Undefined = 0,
    Sunday=1,
    Monday=2,
    Tuesday=4,
    Wednesday=8,
    Thursday=16,
    Friday=32,
    Saturday=64,
}
