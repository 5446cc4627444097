namespace Valvarel.RemoteAdministrator.Models;

/// <summary>
/// Installer platform codes as PlatformHelper reads them: 1 to 4 are the Windows builds (see
/// GetArchitectureFromPlatform and GetOperatingSystemFromPlatform), the agent service asks for
/// the Linux and macOS installers with the codes after them.
/// </summary>
public enum ValvarelPlatform
{
    Undefined = 0,
    Linux = 5,
    MacOsx = 6
}
