using System;
using System.Collections.Generic;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Extensions;

public static class FlagExtensions
{
    #region AppType
    /// <summary>
    /// Any AgentType without a flag throws ArgumentOutOfRangeException.
    /// </summary>
    public static AppTypeFlag GetAppTypeFlag(this AgentType self) => self switch
    {
        AgentType.Undefined           => AppTypeFlag.Undefined,
        // Agent type n is flag bit n - 1: Antivirus (1) is 1 << 0, Agent (21) is 1 << 20.
        >= AgentType.Antivirus and <= AgentType.Agent => (AppTypeFlag)(1 << ((int)self - 1)),
        _                             => throw new ArgumentOutOfRangeException(nameof(self), self, null)
    };
    #endregion

    #region Architecture
    /// <summary>
    /// 32-bit ARM and any value not listed throws.
    /// </summary>
    public static ArchitectureFlag GetArchitectureFlag(this DeviceArchitecture self)
    {
        return self switch
        {
            DeviceArchitecture.X86     => ArchitectureFlag.X86,
            DeviceArchitecture.Amd64   => ArchitectureFlag.X64,
            // The flag set has no ARM member: 64-bit ARM takes the x64 flag.
            DeviceArchitecture.AArch64 => ArchitectureFlag.X64,
            _                          => throw new ArgumentOutOfRangeException(nameof(self), self, null)
        };
    }
    #endregion

    #region ValvarelOperatingSystem
    /// <summary>
    /// An unlisted value throws ArgumentOutOfRangeException instead of mapping to Undefined.
    /// </summary>
    public static ValvarelOperatingSystemFlag GetValvarelOperatingSystemFlag(this ValvarelOperatingSystem self) => self switch
    {
        ValvarelOperatingSystem.Undefined => ValvarelOperatingSystemFlag.Undefined,
        // Operating system n is flag bit n - 1: Windows7 (1) is 1 << 0, MacOS (13) is 1 << 12.
        >= ValvarelOperatingSystem.Windows7 and <= ValvarelOperatingSystem.MacOS => (ValvarelOperatingSystemFlag)(1 << ((int)self - 1)),
        _             => throw new ArgumentOutOfRangeException(nameof(self), self, null)
    };
    #endregion

    #region ReportType
    /// <summary>
    /// Lazy iterator: nothing runs until the result is enumerated. It yields one ReportType per
    /// named flag whose bits are all set in self, in the order Enum.GetValues returns them. For
    /// example, Threats | Devices gives Threats, then Devices.
    /// </summary>
    public static IEnumerable<ReportType> GetReportTypeIEnumerable(this ReportTypeFlag self)
    {
        foreach (ReportTypeFlag flag in Enum.GetValues(self.GetType()))
        {
            // HasFlag with a zero flag is true for every value, so Undefined must be skipped or it
            // would be yielded every time.
            if (flag != ReportTypeFlag.Undefined && self.HasFlag(flag))
            {
                yield return flag.GetReportType();
            }
        }
    }

    /// <summary>
    /// Unlike the mappings above, an unknown or combined flag maps to ReportType.Undefined rather
    /// than throwing. GetReportTypeFlag is the exact inverse.
    /// </summary>
    public static ReportType GetReportType(this ReportTypeFlag self)
    {
        // A single bit n is report type n + 1 (see ReportType); zero or several bits give Undefined.
        var bits = (ulong)self;
        return bits != 0 && (bits & (bits - 1)) == 0 && Enum.IsDefined(self)
            ? (ReportType)(System.Numerics.BitOperations.TrailingZeroCount(bits) + 1)
            : ReportType.Undefined;
    }

    /// <summary>
    /// Inverse of GetReportType. An unmapped value falls back to ReportTypeFlag.Undefined.
    /// </summary>
    public static ReportTypeFlag GetReportTypeFlag(this ReportType self) =>
        self > ReportType.Undefined && Enum.IsDefined(self) ? (ReportTypeFlag)(1L << (int)((long)self - 1)) : ReportTypeFlag.Undefined;
    #endregion
}
