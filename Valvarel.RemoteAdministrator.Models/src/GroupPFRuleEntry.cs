/*
 * Joins one group to one PFRule; each instance gets a fresh random Id in its constructor.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class GroupPFRuleEntry : IEntity
{
    public GroupPFRuleEntry()
    {
        Id = Guid.NewGuid();
    }
    public Guid Id { get; set; }

    public Guid PFRuleId { get; set; }
    public virtual PFRule PFRule { get; set; }

    public Guid GroupId { get; set; }
    public virtual Group Group { get; set; }
}
