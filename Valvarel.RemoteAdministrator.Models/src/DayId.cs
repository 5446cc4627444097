/*
 * Weekday flags with one bit each, from Sunday = 1 to Saturday = 64, so any mix fits in 0 to 127.
 * For example, Monday | Friday = 34.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models;

[Flags]
public enum DayId
{
    Undefined = 0,
    Sunday = 1,
    Monday = 2,
    Tuesday = 4,
    Wednesday = 8,
    Thursday = 16,
    Friday = 32,
    Saturday = 64
}
