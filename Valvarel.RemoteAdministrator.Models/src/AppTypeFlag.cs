/*
 * Bit flags for app types, combined with bitwise OR. Bits 0 to 20 match the product members, Full
 * sets all of them, and Mac takes bit 21.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models;

[Flags]
public enum AppTypeFlag
{
    Undefined = 0,
    Antivirus = 1 << 0,
    InternetSecurity = 1 << 1,
    EndpointAntivirus = 1 << 2,
    EndpointSecurity = 1 << 3,
    MobileSecurity = 1 << 4,
    AppLocker = 1 << 5,
    BatterySaver = 1 << 6,
    ParentalControl = 1 << 7,
    RemoteAdministrator = 1 << 8,
    FileShredder = 1 << 9,
    AndroidVpn = 1 << 10, 
    iOSVpn = 1 << 11,
    iOSMobileSecurity = 1 << 12,
    Kiosk = 1 << 13,
    Edr = 1 << 14,
    AndroidQRScanner = 1 << 15,
    iOSQRScanner = 1 << 16,
    ThreatIntelligencePortal = 1 << 17,
    WindowsFileShredder = 1 << 18,
    AndroidSmartTvSecurity = 1 << 19,
    Agent = 1 << 20,
    /// <summary>
    /// Full is (1 &lt;&lt; 21) - 1 = 0x1FFFFF, so it leaves out Mac. For example, (flags &amp;
    /// Full) == flags is false once Mac is set.
    /// </summary>
    Full = (1 << 21) - 1,
    Mac = 1 << 21
}
