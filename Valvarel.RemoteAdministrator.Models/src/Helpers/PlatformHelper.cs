/*
 * Converts integer platform codes reported for a device into architecture and operating-system
 * flag values, and formats a flag set, an architecture and an agent type into a readable label.
 * The two code tables line up by number: codes 1 and 3 give Amd64 and codes 2 and 4 give X86, so
 * one code yields both an OS and an architecture. Codes outside the tables give Undefined instead
 * of throwing.
 */
namespace Valvarel.RemoteAdministrator.Models.Helpers;

public static class PlatformHelper
{
    /// <summary>
    /// Only codes 1 to 4 carry an architecture, so the Linux and macOS codes, like any other value,
    /// return Undefined.
    /// </summary>
    public static DeviceArchitecture GetArchitectureFromPlatform(int platform)
    {
        switch (platform)
        {
            case 1:
                return DeviceArchitecture.Amd64;
            case 2:
                return DeviceArchitecture.X86;
            case 3:
                return DeviceArchitecture.Amd64;
            case 4:
                return DeviceArchitecture.X86;
            default:
                return DeviceArchitecture.Undefined;
        }
    }

    /// <summary>
    /// Codes 1 and 2 mean Windows 7 and 3 means Windows 8 through 11, while code 4 leaves out
    /// Windows11; 5 is the Linux family and 6 macOS (ValvarelPlatform). Any other code gives Undefined.
    /// </summary>
    public static ValvarelOperatingSystemFlag GetOperatingSystemFromPlatform(int platform)
    {
        switch (platform)
        {
            case 1:
                return ValvarelOperatingSystemFlag.Windows7;
            case 2:
                return ValvarelOperatingSystemFlag.Windows7;
            case 3:
                return ValvarelOperatingSystemFlag.Windows8 | ValvarelOperatingSystemFlag.Windows81 | ValvarelOperatingSystemFlag.Windows10 | ValvarelOperatingSystemFlag.Windows11;
            // Code 3 and code 4 differ only in the Windows11 bit, yet both produce the same
            // installer name part and the same label.
            case 4:
                return ValvarelOperatingSystemFlag.Windows8 | ValvarelOperatingSystemFlag.Windows81 | ValvarelOperatingSystemFlag.Windows10;
            // This set includes Pardus alongside Debian, Ubuntu and Linux, and any one of the last
            // three is enough for GetInstallerFileName to add linux-.
            case (int)ValvarelPlatform.Linux:
                return ValvarelOperatingSystemFlag.Debian | ValvarelOperatingSystemFlag.Ubuntu | ValvarelOperatingSystemFlag.Linux | ValvarelOperatingSystemFlag.Pardus;
            case (int)ValvarelPlatform.MacOsx:
                return ValvarelOperatingSystemFlag.MacOS;
            default:
                return ValvarelOperatingSystemFlag.Undefined;
        }
    }

    /// <summary>
    /// The same mapping for the agent service's platform names.
    /// </summary>
    public static ValvarelOperatingSystemFlag GetOperatingSystemFromPlatform(ValvarelPlatform platform) => GetOperatingSystemFromPlatform((int)platform);

    /// <summary>
    /// Builds labels such as "Windows 8/8.1/10/11 x64 Endpoint Security". The later Windows check
    /// overwrites the first, so a value with both Windows 7 and Windows 10 flags reads with the
    /// 8/8.1/10/11 label. Linux and macOS flags add no OS text, an Undefined architecture adds
    /// nothing, and EndpointAntivirus or an unlisted type adds no product name, so the result can
    /// be empty.
    /// </summary>
    public static string GetOperatingSystemFromPlatformStr(ValvarelOperatingSystemFlag platform, AgentType agentType, DeviceArchitecture architecture)
    {
        string returnValue = string.Empty;

        if (platform.HasFlag(ValvarelOperatingSystemFlag.Windows7))
        {
            returnValue = "Windows 7 ";
        }

        if (platform.HasFlag(ValvarelOperatingSystemFlag.Windows10) || platform.HasFlag(ValvarelOperatingSystemFlag.Windows11) || platform.HasFlag(ValvarelOperatingSystemFlag.Windows8) || platform.HasFlag(ValvarelOperatingSystemFlag.Windows81))
        {
            returnValue = "Windows 8/8.1/10/11 ";
        }

        switch (architecture)
        {
            case DeviceArchitecture.X86:
                returnValue += "x86 ";
                break;
            case DeviceArchitecture.Amd64:
                returnValue += "x64 ";
                break;
        }

        switch (agentType)
        {
            case AgentType.Antivirus:
                returnValue += "Antivirus";
                break;
            case AgentType.InternetSecurity:
                returnValue += "Internet Security";
                break;
            case AgentType.EndpointSecurity:
                returnValue += "Endpoint Security";
                break;
            case AgentType.AndroidAntivirus:
                returnValue += "Android Antivirus";
                break;
            case AgentType.AppLocker:
                returnValue += "AppLocker";
                break;
            case AgentType.Kiosk:
                returnValue += "Kiosk";
                break;
            case AgentType.Agent:
                returnValue += "Agent";
                break;
            case AgentType.EndpointAntivirus:
            default:
                break;
        }

        return returnValue;
    }
}
