/*
 * Joins one device to one PFRule; each instance gets a fresh random Id in its constructor, before
 * any save.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class DevicePFRuleEntry : IEntity
{
    public DevicePFRuleEntry()
    {
        Id = Guid.NewGuid();
    }
    public Guid Id { get; set; }

    public Guid PFRuleId { get; set; }
    public virtual PFRule PFRule { get; set; }

    public Guid DeviceId { get; set; }
    public virtual Device Device { get; set; }
}
