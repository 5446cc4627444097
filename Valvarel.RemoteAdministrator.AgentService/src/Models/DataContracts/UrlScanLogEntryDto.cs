/*
 * One URL scan detection with threat name, time, action taken, category and hit count.
 */
using Valvarel.RemoteAdministrator.Models;
using System;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;

public class UrlScanLogEntryDto : IDataContract
{
    public string Threat { get; set; }

    public DateTime DetectedAt { get; set; }

    public ScanAction Action { get; set; }

    public UrlScanResult Category { get; set; }

    public string Id { get; set; }

    public long DetectionCount { get; set; }

    /// <summary>
    /// Only Threat must be non-empty. Id, DetectedAt and the remaining fields are accepted with any
    /// value, including defaults.
    /// </summary>
    public bool Validate()
    {
        return !string.IsNullOrEmpty(Threat);
    }
}
