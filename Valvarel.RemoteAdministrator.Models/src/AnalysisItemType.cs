/*
 * Types of items sent for analysis; ExceptionLog takes the implicit value 6.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum AnalysisItemType
{
    Undefined = 0,
    SuspiciousFile = 1,
    SuspiciousSite = 2,
    FalseSuspiciousFile = 3,
    FalseSuspiciousSite = 4,
    AuditLog = 5,
    ExceptionLog
}
