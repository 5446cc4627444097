/*
 * Holds one stored exception record: each new instance gets a fresh Guid, equal creation and
 * modification times in UTC ticks, and a repeat count of one.
 */
using System;

namespace weltaRel.ExceptionHandler.Models
{
    public class ExceptionLog
    {
        public int RepeatCount { get; set; } = 1;
        public ExceptionLog()
        {
            Id = Guid.NewGuid();
            CreationTime = DateTime.UtcNow.Ticks;
            ModificationTime = CreationTime;
        }

        public Guid Id { get; set; }

        public long CreationTime { get; set; }

        public long ModificationTime { get; set; }

        public AppType AppType { get; set; }

        public string Version { get; set; }

        public string StackTrace { get; set; }

        public string ExceptionMessage { get; set; }
    }
}
