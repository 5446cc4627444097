/*
 * Describes one detected threat from a file scan and checks its own required fields.
 */
namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    using System;
    using Valvarel.RemoteAdministrator.AgentService.Data;
    using Valvarel.RemoteAdministrator.Models;
    using Valvarel.RemoteAdministrator.Models.DataContracts;
    using Valvarel.RemoteAdministrator.Data;

    public class FileScanLogEntryDto : IDataContract
    {
        public string Threat { get; set; }

        public string Location { get; set; }

        public DateTime DetectedAt { get; set; }

        public string Fingerprint { get; set; }

        public long Size { get; set; }

        public Guid Id { get; set; }

        public ScanResult Category { get; set; }

        public ScanAction Action { get; set; }

        public long DetectionCount { get; set; }

        public SignatureType SignatureType { get; set; }

        public bool Validate()
        {
            // Needs a non-empty Threat and Location and a Fingerprint accepted by
            // HashString.ValidateMD5; the && chain short-circuits, so the fingerprint is only
            // checked when both strings are present. No other field is checked.
            return !string.IsNullOrEmpty(this.Threat) && !string.IsNullOrEmpty(this.Location) && HashString.ValidateMD5(this.Fingerprint);
        }
    }
}
