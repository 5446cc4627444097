/*
 * Audit log severities numbered 1 to 5, from Critical to Detail, with zero unset.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum AuditLogSeverity
{
    Undefined = 0,
    Critical = 1,
    Warning = 2,
    Error = 3,
    Information = 4,
    Detail = 5
}
