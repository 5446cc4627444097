/*
 * Wraps a batch of URL scan log entries sent as one data contract.
 */
using System.Collections.Generic;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;

public class UrlScanLogBundleDto : IDataContract
{
    public ICollection<UrlScanLogEntryDto> Entries { get; set; }

    /// <summary>
    /// Checks only that Entries is not null. An empty collection passes, and the entries are not
    /// checked one by one.
    /// </summary>
    public bool Validate()
    {
        return Entries != null;
    }
}
