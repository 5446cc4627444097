/*
 * Groups a scan's entries with its start and end times, scan type and item count. Validate passes
 * whenever Entries is non-null, even when the collection is empty, and does not check the
 * individual entries.
 */
using Valvarel.RemoteAdministrator.Models;
using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;
    public class FileScanLogBundleDto : IDataContract
{
    public Guid Id { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public ScanTypeEnum ScanType { get; set; }
    public int TotalItems { get; set; }
    public ICollection<FileScanLogEntryDto> Entries { get; set; }

    public bool Validate()
    {
        return Entries != null;
    }
}
