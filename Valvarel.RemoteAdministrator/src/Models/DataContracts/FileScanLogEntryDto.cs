/*
 * Describes one detected item from a file scan. Validate requires a non-empty Threat and Location
 * and a Fingerprint accepted by HashString.ValidateMD5. Size, DetectedAt, Category, Action and
 * DetectionCount are not checked.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Models;
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;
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

    public bool Validate()
    {
        // Evaluates left to right and stops early, so the fingerprint check runs only when both
        // strings are non-empty.
        return !string.IsNullOrEmpty(Threat) && !string.IsNullOrEmpty(Location) &&
            HashString.ValidateMD5(Fingerprint);
    }
}
