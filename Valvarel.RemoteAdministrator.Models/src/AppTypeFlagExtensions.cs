/*
 * Bit tests and a conversion for AppTypeFlag. HasAll and HasAny test sets of flags, and
 * GetEnumValue turns a single flag into the matching AgentType.
 */
namespace Valvarel.RemoteAdministrator.Models;

public static class AppTypeFlagExtensions
{
    /// <summary>
    /// True only when every bit of appType is set in self. For self A|B, HasAll(A|C) is false while
    /// HasAny(A|C) is true.
    /// </summary>
    public static bool HasAll(this AppTypeFlag self, AppTypeFlag appType)
        => (self & appType) == appType;

    public static bool HasAny(this AppTypeFlag self, AppTypeFlag appType)
        => (self & appType) != 0;

    /// <summary>
    /// Matches whole values only, so a combination of several flags hits no case and falls through
    /// to AgentType.Undefined. MobileSecurity maps to AndroidAntivirus; every other case maps to
    /// the member of the same name.
    /// </summary>
    public static AgentType GetEnumValue(this AppTypeFlag self)
    {
        return self switch
        {
            AppTypeFlag.Undefined => AgentType.Undefined,
            AppTypeFlag.Antivirus => AgentType.Antivirus,
            AppTypeFlag.EndpointAntivirus => AgentType.EndpointAntivirus,
            AppTypeFlag.InternetSecurity => AgentType.InternetSecurity,
            AppTypeFlag.EndpointSecurity => AgentType.EndpointSecurity,
            AppTypeFlag.MobileSecurity => AgentType.AndroidAntivirus,
            AppTypeFlag.AppLocker => AgentType.AppLocker,
            AppTypeFlag.BatterySaver => AgentType.BatterySaver,
            AppTypeFlag.ParentalControl => AgentType.ParentalControl,
            AppTypeFlag.RemoteAdministrator => AgentType.RemoteAdministrator,
            AppTypeFlag.FileShredder => AgentType.FileShredder,
            AppTypeFlag.AndroidVpn => AgentType.AndroidVpn,
            AppTypeFlag.iOSVpn => AgentType.iOSVpn,
            AppTypeFlag.iOSMobileSecurity => AgentType.iOSMobileSecurity,
            AppTypeFlag.Kiosk => AgentType.Kiosk,
            AppTypeFlag.Edr => AgentType.Edr,
            AppTypeFlag.AndroidQRScanner => AgentType.AndroidQRScanner,
            AppTypeFlag.iOSQRScanner => AgentType.iOSQRScanner,
            AppTypeFlag.ThreatIntelligencePortal => AgentType.ThreatIntelligencePortal,
            AppTypeFlag.WindowsFileShredder => AgentType.WindowsFileShredder,
            AppTypeFlag.AndroidSmartTvSecurity => AgentType.AndroidSmartTvSecurity,
            AppTypeFlag.Agent => AgentType.Agent,
            _ => AgentType.Undefined
        };
    }
}
