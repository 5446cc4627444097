/*
 * One URL scan detection: which agent saw which threat and when, the action taken, the URL
 * category and whether it was sent to syslog.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models
{
    public class UrlScanLogEntry : ITrackableEntity
    {
        public Guid Id { get; set; }
        public DateTime CreationTime { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public DateTime ModificationTime { get; set; }
        public Guid? ModifedByUserId { get; set; }
        public Guid AgentId { get; set; }
        public Agent Agent { get; set; }
        /// <summary>
        /// Unlike AgentId and ThreatId, ScanLogId is nullable, so an entry need not belong to a
        /// scan log.
        /// </summary>
        public Guid? ScanLogId { get; set; }
        public Guid ThreatId { get; set; }
        public Threat Threat { get; set; }
        public DateTime DetectedAt { get; set; }
        public ScanAction Action { get; set; }
        public UrlScanResult Category { get; set; }
        public bool IsSentToSysLog { get; set; }
    }
}
