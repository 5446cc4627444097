/*
 * Kinds of group, with zero as a Normal group. Values are explicit up to RiskLevel = 14, so
 * IOAControlled is 15 and ByIp is 25.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum GroupType
{
    Normal = 0,
    WindowsMachines = 1,
    LinuxMachines = 2,
    MacOSMachines = 3,
    AndroidDevices = 4,
    IOSDevices = 5,
    NotUpToData = 6,
    IPRange = 7,
    NeedWindowsUpdate = 8,
    OperatingSystem = 9,
    Hostname = 10,
    AgentVersion = 11,
    LinuxVersion = 12,
    SystemComponents = 13,
    RiskLevel = 14,
    IOAControlled,
    ByDeviceInfoMobile,
    ByDeviceInfoOffline,
    TestNode,
    Juniper,
    HPProcurve,
    HPComware,
    Fortigate,
    CiscoIOS,
    CiscoASA,
    ByIp
}
