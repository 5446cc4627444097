namespace Valvarel.RemoteAdministrator.Models;

/// <summary>
/// Single operating system; numbering differs from the bit positions in ValvarelOperatingSystemFlag.
/// </summary>
public enum ValvarelOperatingSystem
{
    Undefined = 0,
    Windows7 = 1,
    Windows8 = 2,
    Windows81 = 3,
    Windows10 = 4,
    WindowsXP = 5,
    WindowsVista = 6,
    Android = 7,
    iOS = 8,
    Debian = 9,
    Ubuntu = 10,
    Linux = 11,
    Windows11 = 12,
    MacOS = 13,
    Windows,
    WindowsRT,
    WindowsCE,
    WindowsServer,
    FreeBSD,
    OracleLinux,
    RedHatEnterprise
}
