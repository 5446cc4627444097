/*
 * Bit tests for ArchitectureFlag, in the same form as the AppTypeFlag helpers, plus a mapping to
 * DeviceArchitecture in which X64 becomes Amd64.
 */
namespace Valvarel.RemoteAdministrator.Models;

public static class ArchitectureFlagExtensions
{
    public static bool HasAll(this ArchitectureFlag self, ArchitectureFlag architectureFlag)
        => (self & architectureFlag) == architectureFlag;

    public static bool HasAny(this ArchitectureFlag self, ArchitectureFlag architectureFlag)
        => (self & architectureFlag) != 0;

    /// <summary>
    /// A combined value such as X86 | X64 matches no case and yields Undefined.
    /// </summary>
    public static DeviceArchitecture GetEnumValue(this ArchitectureFlag self)
    {
        return self switch
        {
            ArchitectureFlag.Undefined => DeviceArchitecture.Undefined,
            ArchitectureFlag.X86 => DeviceArchitecture.X86,
            ArchitectureFlag.X64 => DeviceArchitecture.Amd64,
            _ => DeviceArchitecture.Undefined
        };
    }
}
