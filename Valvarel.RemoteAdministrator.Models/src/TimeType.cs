/*
 * Schedule units where values 1–7 are explicit, then DailyAt 8, PeriodInDays 9 and Hourly 10
 * follow implicitly.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum TimeType
{
    Undefined = 0,
    Hour = 1,
    Day = 2,
    Week=3,
    OneTime = 4,
    Month = 5,
    Immediately = 6,
    VirusAttackDetection = 7,
    DailyAt,
    PeriodInDays,
    Hourly
}
