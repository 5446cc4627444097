/*
 * Kinds of agent or product. Values are explicit up to ServerAgentTool = 26, and each later member
 * takes the next value, so MeetingHost is 27 and HeartBeat is 35.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum AgentType
{
    Undefined = 0,
    Antivirus = 1,
    InternetSecurity = 2,
    EndpointAntivirus = 3,
    EndpointSecurity = 4,
    AndroidAntivirus = 5,
    AppLocker = 6,
    BatterySaver = 7,
    ParentalControl = 8,
    RemoteAdministrator = 9,
    FileShredder = 10,
    AndroidVpn = 11,
    iOSVpn = 12,
    iOSMobileSecurity = 13,
    Kiosk = 14,
    Edr = 15,
    AndroidQRScanner = 16,
    iOSQRScanner = 17,
    ThreatIntelligencePortal = 18,
    WindowsFileShredder = 19,
    AndroidSmartTvSecurity = 20,
    Agent = 21,
    LogServer = 22,
    UpdateServer = 23,
    Windows = 24,
    MacAgent = 25,
    ServerAgentTool = 26,
    /// <summary>
    /// From here on the values are implicit, so inserting a member between these shifts every
    /// number after it.
    /// </summary>
    MeetingHost,
    Viewer,
    MobileAgent,
    ValvarelComplete,
    AutonomousModified,
    App,
    WindowsTde,
    ValvarelProtectIcap,
    HeartBeat
}
