/*
 * Holds the same login window as LoginRestrictionDto without its InvolveAdmins flag, and its hours
 * and minutes are unchecked ints.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class LoginUserRestrictionDto
{
	public bool IsLoginRestrictionEnable { get; set; }

	public int SumOfDayIds { get; set; }

	public bool IsAllDay { get; set; }

	public int StartHour { get; set; }

	public int StartMinute { get; set; }

	public int EndHour { get; set; }

	public int EndMinute { get; set; }
}
