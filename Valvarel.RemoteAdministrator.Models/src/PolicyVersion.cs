/*
 * Tracked record pairing a string Value with an int Version. It has no constructor, so Id and both
 * timestamps start at their defaults.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class PolicyVersion : ITrackableEntity
{
    public Guid Id { get; set; }

    public DateTime CreationTime { get; set; }

    public Guid? CreatedByUserId { get; set; }

    public DateTime ModificationTime { get; set; }

    public Guid? ModifedByUserId { get; set; }

    public string Value { get; set; }

    public int Version { get; set; }
}
