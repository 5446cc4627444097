/*
 * Holds a login restriction schedule: an on/off switch, SumOfDayIds, an all-day flag, admin
 * inclusion, and start and end hours and minutes, none of which are range-checked here.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class LoginRestrictionDto
{
    public bool IsLoginRestrictionEnable { get; set; }
    public int SumOfDayIds { get; set; }
    public bool IsAllDay { get; set; }
    public bool InvolveAdmins { get; set; }
    public int StartHour { get; set; }
    public int StartMinute { get; set; }
    public int EndHour { get; set; }
    public int EndMinute { get; set; }
}
