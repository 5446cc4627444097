/*
 * Tracked row linking a User to a second user id held in the nullable PermittedUserId. There is no
 * navigation property for that second user.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class PermittedUsers : ITrackableEntity
{
    public Guid UserId { get; set; }
    public virtual User User { get; set; }

    public Guid? PermittedUserId { get; set; }

    public DateTime CreationTime { get; set; }

    public Guid? CreatedByUserId { get; set; }

    public DateTime ModificationTime { get; set; }

    public Guid? ModifedByUserId { get; set; }

    public Guid Id { get; set; }

    public PermittedUsers()
    {
    }
}
