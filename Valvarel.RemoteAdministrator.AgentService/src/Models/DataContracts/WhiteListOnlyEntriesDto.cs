/*
 * Groups whitelist entries sent as a single list, without other metadata.
 */
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;

public class WhiteListOnlyEntriesDto
{
    public List<WhiteListDatumDto> Entries { get; set; }
}
