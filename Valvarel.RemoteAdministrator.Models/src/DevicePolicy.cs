/*
 * Assigns a policy to a device, with creation and modification audit fields and an integer
 * Ordinal.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class DevicePolicy : ITrackableEntity
{
    public Guid Id { get; set; }

    public DateTime CreationTime { get; set; }

    public Guid? CreatedByUserId { get; set; }

    public DateTime ModificationTime { get; set; }

    public Guid? ModifedByUserId { get; set; }

    public Guid DeviceId { get; set; }

    public virtual Device Device { get; set; }

    public Guid PolicyId { get; set; }

    public virtual Policy Policy { get; set; }

    /// <summary>
    /// Integer order value for this assignment; this class enforces no uniqueness or range on it.
    /// </summary>
    public int Ordinal { get; set; }
}
