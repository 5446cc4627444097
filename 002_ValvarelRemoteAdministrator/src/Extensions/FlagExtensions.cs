using System;
using System.Collections.Generic;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Extensions;

public static class FlagExtensions
{
    #region AppType
    /// <summary>
    /// Any AgentType without a case here throws ArgumentOutOfRangeException, so a new agent kind
    /// needs its own arm.
    /// </summary>
    public static AppTypeFlag GetAppTypeFlag(this AgentType self) => self switch
    {
        AgentType.Null                => AppTypeFlag.Null,
        AgentType.WindowsAgent        => AppTypeFlag.WindowsAgent,
        AgentType.AndroidAgent        => AppTypeFlag.AndroidAgent,
        AgentType.IosAgent            => AppTypeFlag.IosAgent,
        AgentType.UbuntuAgent         => AppTypeFlag.UbuntuAgent,
        AgentType.MacOsAgent          => AppTypeFlag.MacOsAgent,
        AgentType.RaspbianAgent       => AppTypeFlag.RaspbianAgent,
        _                             => throw new ArgumentOutOfRangeException(nameof(self), self, null)
    };
    #endregion

    #region Architecture
    /// <summary>
    /// aarch64 and arm64 both yield the arm64 flag; any value not listed throws.
    /// </summary>
    public static ArchitectureFlag GetArchitectureFlag(this DeviceArchitecture self)
    {
        // armv7l is rewritten to arm64 before the switch, so it yields the arm64 flag instead of
        // reaching the throwing arm.
        if (self == DeviceArchitecture.armv7l) self = DeviceArchitecture.arm64;
        return self switch
        {
            DeviceArchitecture.x86     => ArchitectureFlag.x86,
            DeviceArchitecture.x86_64  => ArchitectureFlag.x86_64,
            DeviceArchitecture.aarch64 => ArchitectureFlag.arm64,
            DeviceArchitecture.arm64   => ArchitectureFlag.arm64,
            _                          => throw new ArgumentOutOfRangeException(nameof(self), self, null)
        };
    }
    #endregion

    #region ValvarelOperatingSystem
    /// <summary>
    /// One case per operating system; an unlisted value throws ArgumentOutOfRangeException instead
    /// of mapping to Null.
    /// </summary>
    public static ValvarelOperatingSystemFlag GetValvarelOperatingSystemFlag(this ValvarelOperatingSystem self) => self switch
    {
        ValvarelOperatingSystem.Null          => ValvarelOperatingSystemFlag.Null,
        ValvarelOperatingSystem.WindowsX64    => ValvarelOperatingSystemFlag.WindowsX64,
        ValvarelOperatingSystem.Android       => ValvarelOperatingSystemFlag.Android,
        ValvarelOperatingSystem.Ios           => ValvarelOperatingSystemFlag.Ios,
        ValvarelOperatingSystem.Browser       => ValvarelOperatingSystemFlag.Browser,
        ValvarelOperatingSystem.Tizen         => ValvarelOperatingSystemFlag.Tizen,
        ValvarelOperatingSystem.WindowsArm32  => ValvarelOperatingSystemFlag.WindowsArm32,
        ValvarelOperatingSystem.ValvarelAgent   => ValvarelOperatingSystemFlag.ValvarelAgent,
        ValvarelOperatingSystem.Ubuntu        => ValvarelOperatingSystemFlag.Ubuntu,
        ValvarelOperatingSystem.Linux         => ValvarelOperatingSystemFlag.Linux,
        ValvarelOperatingSystem.FreeBsd       => ValvarelOperatingSystemFlag.Raspbian,
        ValvarelOperatingSystem.MacOS         => ValvarelOperatingSystemFlag.Raspbian,
        ValvarelOperatingSystem.Raspbian      => ValvarelOperatingSystemFlag.Raspbian,
        ValvarelOperatingSystem.WindowsArm64  => ValvarelOperatingSystemFlag.WindowsArm64,
        _             => throw new ArgumentOutOfRangeException(nameof(self), self, null)
    };
    #endregion

    #region ReportType
    /// <summary>
    /// Lazy iterator: nothing runs until the result is enumerated. It yields one ReportType per
    /// named flag whose bits are all set in self, in the order Enum.GetValues returns them. For
    /// example, AgentStart | AgentClose gives AgentStart, then AgentClose. A named combination of
    /// flags would also match and, having no case below, would come out as ReportType.Null.
    /// </summary>
    public static IEnumerable<ReportType> GetReportTypeIEnumerable(this ReportTypeFlag self)
    {
        foreach (ReportTypeFlag flag in Enum.GetValues(self.GetType()))
        {
            // HasFlag with a zero flag is true for every value, so Null must be skipped or it
            // would be yielded every time.
            if (flag != ReportTypeFlag.Null && self.HasFlag(flag))
            {
                yield return flag.GetReportType();
            }
        }
    }

    /// <summary>
    /// Unlike the mappings above, an unknown or combined flag maps to ReportType.Null rather than
    /// throwing. Some pairs differ in name, for example UninstallApplicationAndroid with Uninstall
    /// and SilentStop with SilentClose. GetReportTypeFlag must stay the exact inverse of this
    /// switch.
    /// </summary>
    public static ReportType GetReportType(this ReportTypeFlag self) => self switch
    {
        ReportTypeFlag.AuthenticationFail            => ReportType.AuthenticationFail,
        ReportTypeFlag.WrongTwoFa                    => ReportType.WrongTwoFa,
        ReportTypeFlag.SuccessfulLogon               => ReportType.SuccessfulLogon,
        ReportTypeFlag.SuccessfulLogout              => ReportType.SuccessfulLogout,
        ReportTypeFlag.AgentStart                    => ReportType.AgentStart,
        ReportTypeFlag.AgentClose                    => ReportType.AgentClose,
        ReportTypeFlag.DeviceShutdown                => ReportType.DeviceShutdown,
        ReportTypeFlag.DeviceRestart                 => ReportType.DeviceRestart,
        ReportTypeFlag.DeviceLogOff                  => ReportType.DeviceLogOff,
        ReportTypeFlag.UninstallApplicationAndroid   => ReportType.Uninstall,
        ReportTypeFlag.UninstallApplicationApple     => ReportType.UninstallApplicationApple,
        ReportTypeFlag.UninstallSystemCareProduct    => ReportType.UninstallSystemCareProduct,
        ReportTypeFlag.UninstallNotMultipleApp       => ReportType.SilentStart,
        ReportTypeFlag.SilentReload                  => ReportType.SilentReload,
        ReportTypeFlag.SilentStop                    => ReportType.SilentClose,
        ReportTypeFlag.ScreenControlOn               => ReportType.ScreenControlOn,
        ReportTypeFlag.ScreenControlOff              => ReportType.ScreenControlOff,
        ReportTypeFlag.RemotelyOpenOn                => ReportType.RemotelyOpenOn,
        ReportTypeFlag.RemotelyOpenOff               => ReportType.RemotelyOpenOff,
        ReportTypeFlag.FileSystemReport              => ReportType.FileSystemReport,
        ReportTypeFlag.MouseReport                   => ReportType.MouseReport,
        ReportTypeFlag.ForbiddenWord                 => ReportType.ForbiddenWord,
        ReportTypeFlag.ForbiddenAppInstallation      => ReportType.ForbiddenAppInstallation,
        ReportTypeFlag.ForbiddenAppExecution         => ReportType.ForbiddenAppExecution,
        ReportTypeFlag.ScreenshotReport              => ReportType.ScreenshotReport,
        ReportTypeFlag.InfoUsbDeviceConnected        => ReportType.InfoUsbDeviceConnected,
        ReportTypeFlag.InfoUsbDeviceRemoved          => ReportType.InfoUsbDeviceRemoved,
        ReportTypeFlag.PersonnelNew                  => ReportType.PersonnelNew,
        ReportTypeFlag.MuchAppFocus                  => ReportType.MuchAppFocus,
        ReportTypeFlag.MuchTime                      => ReportType.MuchTime,
        ReportTypeFlag.SelfServiceDeviceRegister     => ReportType.SelfServiceDeviceRegister,
        ReportTypeFlag.UninstallRequest              => ReportType.UninstallRequest,
        ReportTypeFlag.SuccessfulLogonNoUgsDuty      => ReportType.SuccessfulLogonNoUgsDuty,
        ReportTypeFlag.SuccessfulLogonNoShiftDuty    => ReportType.SuccessfulLogonNoShiftDuty,
        ReportTypeFlag.DeviceShutdownFail            => ReportType.DeviceShutdownFail,
        ReportTypeFlag.SuccessfulLogonNoOverTimeDuty => ReportType.SuccessfulLogonNoOverTimeDuty,
        _                                            => ReportType.Null
    };

    /// <summary>
    /// Inverse of GetReportType; keep the two switches in step. An unmapped value falls back to
    /// ReportTypeFlag.Null.
    /// </summary>
    public static ReportTypeFlag GetReportTypeFlag(this ReportType self) => self switch
    {
        ReportType.Null                        => ReportTypeFlag.Null,
        ReportType.AuthenticationFail          => ReportTypeFlag.AuthenticationFail,
        ReportType.WrongTwoFa                  => ReportTypeFlag.WrongTwoFa,
        ReportType.SuccessfulLogon             => ReportTypeFlag.SuccessfulLogon,
        ReportType.SuccessfulLogout            => ReportTypeFlag.SuccessfulLogout,
        ReportType.AgentStart                  => ReportTypeFlag.AgentStart,
        ReportType.AgentClose                  => ReportTypeFlag.AgentClose,
        ReportType.DeviceShutdown              => ReportTypeFlag.DeviceShutdown,
        ReportType.DeviceRestart               => ReportTypeFlag.DeviceRestart,
        ReportType.DeviceLogOff                => ReportTypeFlag.DeviceLogOff,
        ReportType.Uninstall                   => ReportTypeFlag.UninstallApplicationAndroid,
        ReportType.UninstallApplicationApple   => ReportTypeFlag.UninstallApplicationApple,
        ReportType.UninstallSystemCareProduct  => ReportTypeFlag.UninstallSystemCareProduct,
        ReportType.SilentStart                 => ReportTypeFlag.UninstallNotMultipleApp,
        ReportType.SilentReload                => ReportTypeFlag.SilentReload,
        ReportType.SilentClose                 => ReportTypeFlag.SilentStop,
        ReportType.ScreenControlOn             => ReportTypeFlag.ScreenControlOn,
        ReportType.ScreenControlOff            => ReportTypeFlag.ScreenControlOff,
        ReportType.RemotelyOpenOn              => ReportTypeFlag.RemotelyOpenOn,
        ReportType.RemotelyOpenOff             => ReportTypeFlag.RemotelyOpenOff,
        ReportType.FileSystemReport            => ReportTypeFlag.FileSystemReport,
        ReportType.MouseReport                 => ReportTypeFlag.MouseReport,
        ReportType.ForbiddenWord               => ReportTypeFlag.ForbiddenWord,
        ReportType.ForbiddenAppInstallation    => ReportTypeFlag.ForbiddenAppInstallation,
        ReportType.ForbiddenAppExecution       => ReportTypeFlag.ForbiddenAppExecution,
        ReportType.ScreenshotReport            => ReportTypeFlag.ScreenshotReport,
        ReportType.InfoUsbDeviceConnected      => ReportTypeFlag.InfoUsbDeviceConnected,
        ReportType.InfoUsbDeviceRemoved        => ReportTypeFlag.InfoUsbDeviceRemoved,
        ReportType.PersonnelNew                => ReportTypeFlag.PersonnelNew,
        ReportType.MuchAppFocus                => ReportTypeFlag.MuchAppFocus,
        ReportType.MuchTime                    => ReportTypeFlag.MuchTime,
        ReportType.SelfServiceDeviceRegister   => ReportTypeFlag.SelfServiceDeviceRegister,
        ReportType.UninstallRequest            => ReportTypeFlag.UninstallRequest,
        ReportType.SuccessfulLogonNoUgsDuty    => ReportTypeFlag.SuccessfulLogonNoUgsDuty,
        ReportType.SuccessfulLogonNoShiftDuty  => ReportTypeFlag.SuccessfulLogonNoShiftDuty,
        ReportType.DeviceShutdownFail          => ReportTypeFlag.DeviceShutdownFail,
        ReportType.SuccessfulLogonNoOverTimeDuty  => ReportTypeFlag.SuccessfulLogonNoOverTimeDuty,
        _                                      => ReportTypeFlag.Null
    };
    #endregion
}
