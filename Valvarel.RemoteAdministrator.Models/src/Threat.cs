/*
 * A named threat of a given ThreatType, with the URL and file scan log entries that refer to it.
 */
using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models
{
    public class Threat : ITrackableEntity
    {
        public Guid Id { get; set; }
        public DateTime CreationTime { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public DateTime ModificationTime { get; set; }
        public Guid? ModifedByUserId { get; set; }
        public string Name { get; set; }
        public ThreatType ThreatType { get; set; }

        /// <summary>
        /// Both collections start empty so entries can be added without a null check;
        /// UrlScanLogEntry links back to a threat through ThreatId.
        /// </summary>
        public ICollection<UrlScanLogEntry> UrlScanLogEntries { get; set; } = new List<UrlScanLogEntry>();
        public ICollection<FileScanLogEntry> FileScanLogEntries { get; set; } = new List<FileScanLogEntry>();
    }
}
