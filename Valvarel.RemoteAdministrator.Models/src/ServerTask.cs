/*
 * Records one task run on the server: its type, status, success and error messages, and a list of
 * key/value ServerTaskEntry children.
 */
using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models
{
    public class ServerTask: ITrackableEntity
    {
        /// <summary>
        /// Gives a new task an Id and a UTC CreationTime before it is saved; ModificationTime stays
        /// at its default.
        /// </summary>
        public ServerTask() {
            Id = Guid.NewGuid();
            CreationTime = DateTime.UtcNow;
        }

        public Guid Id { get; set; }
        public DateTime CreationTime { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public DateTime ModificationTime { get; set; }
        public Guid? ModifedByUserId { get; set; }
        public string Name { get; set; }
        public ServerTaskType Type { get; set; }
        public ServerTaskStatus Status { get; set; }
        public string ErrorMessage { get; set; }
        public string SuccessMessage { get; set; }
        /// <summary>
        /// Starts as an empty list, so entries can be added without a null check.
        /// </summary>
        public ICollection<ServerTaskEntry> ServerTaskEntries { get; set; } = new List<ServerTaskEntry>();
        public virtual User CreatedByUser { get; set; }
    }
}
