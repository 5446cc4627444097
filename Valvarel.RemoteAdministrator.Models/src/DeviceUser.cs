/*
 * Records a username seen on a device and the last time it was seen.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class DeviceUser
{
    public Guid Id { get; set; }
    public Guid DeviceId { get; set; }
    public string Username { get; set; }
    public DateTime LastSeenTime { get; set; }

    public virtual Device Device { get; set; }
}
