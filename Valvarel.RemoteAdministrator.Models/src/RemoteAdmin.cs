/*
 * Tracked server entry with a name, description, host, MasterSlaveStatus and ServerStatus. No
 * constructor runs, so Id and both timestamps start at their defaults.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class RemoteAdmin : ITrackableEntity
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public string Host { get; set; }

    public MasterSlaveStatus MasterSlaveStatus { get; set; }

    public ServerStatus Status { get; set; }

    public DateTime CreationTime { get; set; }

    public Guid? CreatedByUserId { get; set; }

    public DateTime ModificationTime { get; set; }

    public Guid? ModifedByUserId { get; set; }
}
