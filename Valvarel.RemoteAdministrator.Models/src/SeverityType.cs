/*
 * Severity levels 0–7 in the syslog order, with Emergency the most severe, plus None at 8 outside
 * that range.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum SeverityType
{
    Emergency = 0,
    Alert = 1,
    Critical = 2,
    Error = 3,
    Warning = 4,
    Notice = 5,
    Informational = 6,
    Debug = 7,
    None = 8,
}
