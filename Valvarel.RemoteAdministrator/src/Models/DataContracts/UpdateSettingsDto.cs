/*
 * Holds an update schedule: the kind of schedule in Type, a time of day as Hour and Minute, a Day
 * number and a WeekType.
 */
using System;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class UpdateSettingsDto
    {
        public UpdateTime Type { get; set; }
        public int Hour { get; set; }
        public int Minute { get; set; }
        public bool isUpdateTime { get; set; }
        public int Day { get; set; }
        public ScheduledWeekType WeekType { get; set; }
    }
}
