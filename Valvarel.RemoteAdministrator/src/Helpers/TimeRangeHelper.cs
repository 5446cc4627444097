/*
 * Formats schedule settings as display text: a time range as "HH:mm-HH:mm" and a weekday bit mask
 * as day numbers from 1 to 7.
 */
using Valvarel.RemoteAdministrator.Models;
using System.Linq;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public static class TimeRangeHelper
    {
        public static string GetTimeRangeString(
            int startHour,
            int startMinute,
            int endHour,
            int endMinute,
            bool isAllDay)
        {
            // "00:00-23:59" else "HH:mm-HH:mm"
            string FormatTime(int hour, int minute) => $"{hour:D2}:{minute:D2}";

            // When isAllDay is true, the hour and minute arguments are ignored.
            if (isAllDay)
            {
                return "00:00-23:59";
            }

            string start = FormatTime(startHour, startMinute);
            string end = FormatTime(endHour, endMinute);

            return $"{start}-{end}";
        }

        /// <summary>
        /// The numbers always come out in Monday-to-Sunday order, whatever the order of the bits.
        /// For example, a mask holding the Friday and Monday flags gives "1, 5", and 0 gives an
        /// empty string.
        /// </summary>
        public static string GetDayNumbersFromSumOfDayIds(int sumOfDayIds)
        {
            var days = new[]
            {
                (Number: 1, Flag: WeekdaysFlag.Monday),
                (Number: 2, Flag: WeekdaysFlag.Tuesday),
                (Number: 3, Flag: WeekdaysFlag.Wednesday),
                (Number: 4, Flag: WeekdaysFlag.Thursday),
                (Number: 5, Flag: WeekdaysFlag.Friday),
                (Number: 6, Flag: WeekdaysFlag.Saturday),
                (Number: 7, Flag: WeekdaysFlag.Sunday)
            };

            var selectedDays = days
                .Where(d => (sumOfDayIds & (int)d.Flag) != 0)  // Check if the bit is set in integer
                .Select(d => d.Number.ToString());

            return string.Join(", ", selectedDays);
        }
    }
}
