/*
 * Holds one permission record for an external drive on a device, with an optional user, drive
 * details, control type and status, agent and admin messages, and an authorization period.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class ExternalMediaPermission
{
    public ExternalMediaPermission()
    {
        Id = Guid.NewGuid();
        CreationTime = DateTime.UtcNow;
    }

    public Guid Id { get; set; }
    /// <summary>
    /// PermissionId is separate from the primary key Id generated in the constructor.
    /// </summary>
    public Guid PermissionId { get; set; }
    public DateTime CreationTime { get; set; }
    public string ActiveUser { get; set; }
    public Guid DeviceId { get; set; }
    public virtual Device Device { get; set; }
    /// <summary>
    /// Nullable, so a record can exist without a linked user.
    /// </summary>
    public Guid? UserId { get; set; }
    public virtual User User { get; set; }
    public string IpAddress { get; set; }
    public DateTime AddedDate { get; set; }
    public string DriveSerialNumber { get; set; }

    public string DriveName { get; set; }

    public string Vendor { get; set; }

    public string Model { get; set; }
    public ExternalMediaControlType ControlType { get; set; }
    public MediaStatusType Status { get; set; }

    public string AgentMessage { get; set; }
    public string AdminMessage { get; set; }
    /// <summary>
    /// Plain integer that defaults to 0 when unset.
    /// </summary>
    public int AuthorizationPeriod { get; set; }
}
