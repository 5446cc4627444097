/*
 * Holds a time window on selected days. Hours and minutes are stored as given, with no range
 * checks in this class.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class AuthorizationPeriod
{
    public bool IsAuthorizationPeriodEnable { get; set; }
    public DayId SumOfDayIds { get; set; }

    public bool IsAllDay { get; set; }
    public int StartHour { get; set; }
    public int StartMinute { get; set; }
    public int EndHour { get; set; }
    public int EndMinute { get; set; }
}
