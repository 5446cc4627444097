/*
 * The outcome of processing one item by Id; the defaults give a non-failed entry with an empty
 * message.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models
{
    public class UpdateProcessEntry
    {
        public UpdateProcessEntry(Guid id, bool isFailed = false, string message ="")
        {
            Id = id;
            IsFailed = isFailed;
            Message = message;
        }

        public Guid Id { get; set; }
        public bool IsFailed { get; set; }
        public string Message { get; set; }
    }
}
