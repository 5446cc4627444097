/*
 * Carries a new nickname for one device; validation rejects names over 2000 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models;

public class DeviceNickname
{
    public Guid DeviceId { get; set; }
    [StringLength(2000, ErrorMessage = "Device Nickname must be max 2000 characters.")]
    public string Nickname { get; set; }
}
