/*
 * Tracked record of one media event on a device: a name, a serial number, an ActionStatus and a
 * SceneId. DeviceId and SceneId cannot be null, and no navigation properties are declared.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class MediaActivityLog : ITrackableEntity
{
    public Guid Id { get; set; }

    public Guid DeviceId { get; set; }

    public string Name { get; set; }

    public string SerialNumber { get; set; }

    public ActionStatus Status { get; set; }

    public Guid SceneId { get; set; }

    public DateTime CreationTime { get; set; }

    public Guid? CreatedByUserId { get; set; }

    public DateTime ModificationTime { get; set; }

    public Guid? ModifedByUserId { get; set; }

    public MediaActivityLog()
    {
    }
}
