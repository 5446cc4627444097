/*
 * Wraps a batch of file scan log entries with scan timing, scan type and item count.
 */
namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    using System;
    using System.Collections.Generic;
    using Valvarel.RemoteAdministrator.Models;
    using Valvarel.RemoteAdministrator.Models.DataContracts;

    public class FileScanLogBundleDto : IDataContract
    {
        public Guid Id { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public ScanTypeEnum ScanType { get; set; }

        public int TotalItems { get; set; }

        public ICollection<FileScanLogEntryDto> Entries { get; set; }

        public bool IsEntriesSaveToRedis { get; set; }

        public bool IsChangeThreatVersion { get; set; }

        public bool Validate()
        {
            // Only checks that Entries is set: an empty collection passes, and the entries' own
            // Validate methods are not called here.
            return Entries != null;
        }
    }
}
