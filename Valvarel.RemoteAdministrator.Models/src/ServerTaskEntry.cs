/*
 * One key/value row of a ServerTask, typed by ServerTaskEntryType and linked back through
 * ServerTaskId.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models
{
    public class ServerTaskEntry : ITrackableEntity
    {
        /// <summary>
        /// Like ServerTask, sets a new Id and a UTC CreationTime at construction.
        /// </summary>
        public ServerTaskEntry() {
            Id = Guid.NewGuid();
            CreationTime = DateTime.UtcNow;
        }

        public Guid Id { get; set; }
        public DateTime CreationTime { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public DateTime ModificationTime { get; set; }
        public Guid? ModifedByUserId { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public ServerTaskEntryType Type { get; set; }
        public Guid ServerTaskId { get; set; }
        public virtual ServerTask ServerTask { get; set; }
    }
}
