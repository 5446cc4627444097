namespace Valvarel.RemoteAdministrator.Models;

/// <summary>
/// Broad platform family, coarser than ValvarelOperatingSystem.
/// </summary>
public enum DevicePlatform
{
    Undefined = 0,
    Android = 1,
    Ios = 2,
    Linux = 3,
    MacOS = 4,
    Windows = 5,
    WindowsMobile
}
