/*
 * Log formats, where Syslog at 1 is the only member besides Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum SyslogFormatType
{
    Undefined = 0,
    Syslog = 1,
}
