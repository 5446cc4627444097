/*
 * Lets several operating systems be combined in one value; bits 0 to 12 form the Full mask, and
 * the values from WindowsServer onward sit above it.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models;

/// <summary>
/// Bit n corresponds to ValvarelOperatingSystem value n + 1. Full = (1 &lt;&lt; 13) - 1 = 0x1FFF
/// covers all thirteen.
/// </summary>
[Flags]
public enum ValvarelOperatingSystemFlag
{
    Undefined = 0,
    Windows7 = 1 << 0,
    Windows8 = 1 << 1,
    Windows81 = 1 << 2,
    Windows10 = 1 << 3,
    WindowsXP = 1 << 4,
    WindowsVista = 1 << 5,
    Android = 1 << 6,
    iOS = 1 << 7,
    Debian = 1 << 8,
    Ubuntu = 1 << 9,
    Linux = 1 << 10,
    Windows11 = 1 << 11,
    MacOS = 1 << 12,
    Full = (1 << 13) - 1,
    /// <summary>
    /// Bits 0 to 5 and 11 give 0x3F | 0x800 = 0x83F, which excludes WindowsServer and the other
    /// later bits.
    /// </summary>
    Windows = Windows7 | Windows8 | Windows81 | Windows10 | WindowsXP | WindowsVista | Windows11,
    /// <summary>
    /// 1 &lt;&lt; 13 = 0x2000 lies just past Full (0x1FFF), so testing against Full does not match
    /// this bit or any later one.
    /// </summary>
    WindowsServer = 1 << 13,
    Pardus = 1 << 14,
    Chromebook = 1 << 15,
    FreeBSD = 1 << 16,
    NetBSD = 1 << 17,
    OpenBSD = 1 << 18,
    Arm64 = 1 << 19,
    WindowsX64 = 1 << 20,
    WindowsX86 = 1 << 21,
    Windows6x = 1 << 22,
    Windows62AndHigher = 1 << 23,
    Other = 1 << 24,
    ForIsolated = 1 << 25
}
