/*
 * Expiry choices, powers of two up to SixHour = 16; after that, OneDay and Seven take the implicit
 * values 17 and 18.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum ExpiredTimeFlag
{
    Undefined = 0,
    FifteenMinute = 1 << 0,
    ThirtyMinute = 1 << 1,
    OneHour = 1 << 2,
    ThreeHour = 1 << 3,
    SixHour = 1 << 4,
    OneDay,
    Seven
}
