namespace Valvarel.RemoteAdministrator.Models;

/// <summary>
/// Time zone values for console users (User.TimezoneOffset). The server keeps its times in UTC,
/// so the application's default offset is zero.
/// </summary>
public static class TimeZones
{
    public const int ApplicationDefaultTimeZone = 0;
}
