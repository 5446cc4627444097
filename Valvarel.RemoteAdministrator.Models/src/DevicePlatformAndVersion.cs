/*
 * Pairs a DevicePlatform enum value with a platform name string.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class DevicePlatformAndVersion
{
    public DevicePlatform Platform { get; set; }
    public string PlatformName { get; set; }
}
