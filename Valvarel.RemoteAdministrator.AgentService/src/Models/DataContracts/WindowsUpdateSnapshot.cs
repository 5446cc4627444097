/*
 * A list of Windows update DTOs sent together as one snapshot.
 */
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;

public class WindowsUpdateSnapshot
{
    public List<WindowsUpdateDto> Updates { get; set; }
}
