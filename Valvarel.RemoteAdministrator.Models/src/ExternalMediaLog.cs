/*
 * Records one external drive event on a device: the active user, IP address, drive serial number,
 * name, vendor and model, control type, status, and when it was added and removed.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class ExternalMediaLog
{
    public ExternalMediaLog()
    {
        Id = Guid.NewGuid();
        // Only CreationTime is stamped here; AddedDate and RemovedDate stay at DateTime.MinValue
        // until assigned.
        CreationTime = DateTime.UtcNow;
    }

    public Guid Id { get; set; }
    public Guid LogId { get; set; }
    public DateTime CreationTime { get; set; } 
    public string ActiveUser { get; set; }
    public Guid DeviceId { get; set; }
    public virtual Device Device { get; set; }
    public string IpAddress { get; set; }
    public DateTime AddedDate { get; set; }
    public string DriveSerialNumber { get; set; }

    public string DriveName { get; set; }

    public string Vendor { get; set; }

    public string Model { get; set; }
    public ExternalMediaControlType ControlType { get; set; }
    public DateTime RemovedDate { get; set; }
    public MediaStatusType Status { get; set; }
}
