using System;

namespace Valvarel.RemoteAdministrator.Models;

/// <summary>
/// Bit values are listed out of order; each comment shows the hex value. Combine with bitwise OR.
/// </summary>
[Flags]
public enum DevicePlatformSuiteMask 
{
    None = 0,

    BackOffice = 1 << 2, // 0x00000004

    Blade = 1 << 10, // 0x00000400

    ComputeServer = 1 << 14, // 0x00004000

    Datacenter = 1 << 7, // 0x00000080

    Enterprise = 1 << 1, // 0x00000002

    EmbeddedNT = 1 << 6, // 0x00000040

    Personal = 1 << 9, // 0x00000200

    SingleUserTS = 1 << 8, // 0x00000100

    SmallBusiness = 1 << 0, // 0x00000001

    SmallBusinessRestricted = 1 << 5, // 0x00000020

    StorageServer = 1 << 13, // 0x00002000

    Terminal = 1 << 4, // 0x00000010

    HomeServer = 1 << 15, // 0x00008000
}
