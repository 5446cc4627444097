/*
 * Lists integer whitelist entry ids, the same type as WhiteListDatumDto.Id.
 */
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;

public class WhiteListTaskArgumentDto
{
    public List<int> Ids { get; set; }
}
