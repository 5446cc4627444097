/*
 * CPU architecture of a device. Values are explicit up to Arm = 11, then Other through Isolated
 * take 12 to 16.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum DeviceArchitecture
{
    Undefined = 0,
    X86 = 1,
    Amd64 = 2,
    ArmV2 = 3,
    ArmV3 = 4,
    ArmV4 = 5,
    ArmV5 = 6,
    ArmV6 = 7,
    ArmV7 = 8,
    ArmV8 = 9,
    AArch64 = 10,
    Arm = 11,
    Other,
    Universal,
    Win3264,
    Win3264OnWin64,
    Isolated
}
