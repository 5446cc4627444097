/*
 * A flat per-user row with identity, login, role, device and activity fields, and no validation
 * attributes.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class UserListDto
{
    public Guid Id { get; set; }

    /// <summary>
    /// Nullable, so a user with no recorded creator carries null.
    /// </summary>
    public Guid? CreatedByUserId { get; set; }

    public string Name { get; set; }

    public string FullName { get; set; }

    /// <summary>
    /// Not nullable, so if it is never set it holds DateTime.MinValue.
    /// </summary>
    public DateTime LastLoginTime { get; set; }

    public string LastLoginHostAddress { get; set; }

    public UserRole UserRole { get; set; }

    public bool IsLoginEnable { get; set; }

    public bool IsRegisterDeviceEnable { get; set; }

    public string DistinguishedName { get; set; }

    public int RegisteredDevicesCount { get; set; }

    public string PhoneNumber { get; set; }

    public bool IsActive { get; set; }

    public ResellerType ResellerType { get; set; }

    public ThemeMode ThemeMode { get; set; }

    /// <summary>
    /// Nullable, so it holds null when no reactivation date applies.
    /// </summary>
    public DateTime? ReactivateDate { get; set; }
}
