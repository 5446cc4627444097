/*
 * Records one reported exception with app type, version, message and stack trace; times are stored
 * as UTC tick counts rather than DateTime.
 */
using weltaRel.ExceptionHandler.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models;

public class ExceptionLog
{
    public ExceptionLog()
    {
        Id = Guid.NewGuid();
        // Ticks count 100-nanosecond intervals; ModificationTime copies CreationTime so both start
        // at the same value.
        CreationTime = DateTime.UtcNow.Ticks;
        ModificationTime = CreationTime;
    }

    public Guid Id { get; set; }
    public long CreationTime { get; set; }
    public long ModificationTime { get; set; }
    /// <summary>
    /// A new log counts as one occurrence.
    /// </summary>
    public int RepeatCount { get; set; } = 1;

    public weltaRel.ExceptionHandler.Models.AppType AppType { get; set; }
    public string Version { get; set; }
    public string StackTrace { get; set; }
    public string ExceptionMessage { get; set; }
}
