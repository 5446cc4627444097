/*
 * One URL scan log record: the threat, when it was detected, the action taken, the category and a
 * detection count.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class UrlScanLogEntryDto : IDataContract
    {
        public string Threat { get; set; }
        public DateTime DetectedAt { get; set; }
        public ScanAction Action { get; set; }
        public UrlScanResult Category { get; set; }

        public string Id { get; set; }

        public long DetectionCount { get; set; }

        /// <summary>
        /// Accepts the record only when Threat is neither null nor empty. No other field is
        /// checked.
        /// </summary>
        public bool Validate()
        {
            return !string.IsNullOrEmpty(Threat);
        }
    }
}
