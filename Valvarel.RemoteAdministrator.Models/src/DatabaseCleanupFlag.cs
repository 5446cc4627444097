/*
 * Bit flags that choose which kinds of data a database cleanup covers; values combine with OR.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models;

[Flags]
public enum DatabaseCleanupFlag
{
    Undefined = 0,
    UpdatesFromMasterRepository = 1 << 0,
    ServerTasks = 1 << 1,
    ClientTasks = 1 << 2,
    FileThreats = 1 << 3,
    UrlThreats = 1 << 4,
    AuditLogs = 1 << 5,
    ExceptionLogs = 1 << 6,
    CommandLineLogs = 1 << 7,
    FileIntegrity = 1 << 8,
    InternetActivity = 1 << 9,
    MediaActivity = 1 << 10,
    /// <summary>
    /// All is (1 &lt;&lt; 11) - 1 = 2047, which sets bits 0 to 10 and so covers every member above.
    /// A new member at bit 11 would fall outside it.
    /// </summary>
    All = (1 << 11) - 1,
}
