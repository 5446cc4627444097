/*
 * Records a blocked address as plain text, with a description, an optional block time and the user
 * who created the entry.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models;

public class BlockedIpAddress : ITrackableEntity
{
    public Guid Id { get; set; }
    public DateTime? BlockTime { get; set; }
    public string IpAddress { get; set; }
    public string Description { get; set; }

    public DateTime CreationTime { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime ModificationTime { get; set; }
    public Guid? ModifedByUserId { get; set; }

    public virtual User CreatedByUser { get; set; }
}
