/*
 * Records one longitude and latitude reading for a device, with UTC timestamps set at
 * construction.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class DeviceLocation
{
    public DeviceLocation()
    {
        Id = default;
        // Each timestamp comes from its own UtcNow call, so the two can differ slightly.
        CreationTime = DateTime.UtcNow;
        ModificationTime = DateTime.UtcNow;
    }
    public Guid Id { get; set; }
    public Guid DeviceId { get; set; }
    public double Longitude { get; set; }
    public double Latitude { get; set; }
    public DateTime CreationTime { get; set; }
    public DateTime ModificationTime { get; set; }
    public virtual Device Device { get; set; }

}
