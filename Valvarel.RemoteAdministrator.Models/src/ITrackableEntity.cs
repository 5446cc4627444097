/*
 * Contract for entities that carry creation and modification times plus optional user ids, which
 * may be null, on top of IEntity.
 */
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models;

public interface ITrackableEntity:IEntity
{
    public DateTime CreationTime { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime ModificationTime { get; set; }
    public Guid? ModifedByUserId { get; set; }
}
