using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

/// <summary>
/// Batch of external media events.
/// </summary>
public class ExternalMediaLogDto
{
    public ICollection<ExternalMediaEntryDto> Entries { get; set; }
}
