/*
 * Day choices where Sunday–Saturday are 0–6, the same numbers as System.DayOfWeek; Weekdays 7 and
 * Weekend 8 are plain values, not bit sets.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public enum ScheduledWeekType
    {
        Sunday = 0,
        Monday = 1,
        Tuesday = 2,
        Wednesday = 3,
        Thursday = 4,
        Friday = 5,
        Saturday = 6,
        Weekdays = 7,
        Weekend = 8,
    }
}
