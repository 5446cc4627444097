/*
 * One whitelist entry as exchanged with agents: file name, size, how it was added, and removal
 * state.
 */
using Valvarel.RemoteAdministrator.Models;
using System;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;

public class WhiteListDatumDto
{
    /// <summary>
    /// An integer id. The reverse map in WhiteListDtoProfile ignores it when building a
    /// WhiteListDatum.
    /// </summary>
    public int Id { get; set; }

    public DateTime CreationTime { get; set; }

    public string FileName { get; set; }

    public long Size { get; set; }

    public WhiteListAddingType WayOfAdding { get; set; }

    public bool IsRemoved { get; set; }

    public Guid AgentId { get; set; }
}
