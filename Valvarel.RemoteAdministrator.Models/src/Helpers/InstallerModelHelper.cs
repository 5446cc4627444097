/*
 * Builds installer and deployment file names from the product type, operating system flags,
 * architecture and language stored on an Installer or a Deployment. Both methods append parts in
 * the same fixed order: a common prefix, a type part, an OS part, an architecture part, a language
 * part and then an optional extension. The installer method knows Windows, Linux and macOS parts
 * and three package extensions. The deployment method knows only the two Windows parts and an .exe
 * extension, so the two names for the same settings can differ.
 */
using System;


namespace Valvarel.RemoteAdministrator.Models.Helpers;

public class InstallerModelHelper
{
    /// <summary>
    /// Builds names such as "lansara-antivirus-win7-x64-en.msi". Undefined, AndroidAntivirus and
    /// AppLocker add no type part, and any other AgentType or Language value throws. The flag
    /// checks run in order, so a value with both Windows7 and Windows10 gets "win7-". Extension
    /// order is deb, then pkg, then msi; when addMsiExtension is false and the others are unset, no
    /// extension is added.
    /// </summary>
    public static string GetInstallerFileName(Installer installer, bool addMsiExtension = true, bool addDebExtesion = false, bool addPkgExtension = false)
    {
        string installerFileName = "lansara-";
        switch (installer.AgentType)
        {
            case AgentType.Antivirus:
                installerFileName += "antivirus-";
                break;
            case AgentType.InternetSecurity:
                installerFileName += "internetsecurity-";
                break;
            case AgentType.EndpointSecurity:
                installerFileName += "endpointsecurity-";
                break;
            case AgentType.Agent:
                installerFileName += "agent-";
                break;
            case AgentType.Undefined:
            case AgentType.AndroidAntivirus:
            case AgentType.AppLocker:
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        // When none of the checked flags are set, for example with Undefined, no OS part is added
        // and the architecture part follows the type part directly.
        if (installer.ValvarelOperatingSystem.HasFlag(ValvarelOperatingSystemFlag.Windows7))
        {
            installerFileName += "win7-";
        }
        else if (installer.ValvarelOperatingSystem.HasFlag(ValvarelOperatingSystemFlag.Windows8) || installer.ValvarelOperatingSystem.HasFlag(ValvarelOperatingSystemFlag.Windows81) || installer.ValvarelOperatingSystem.HasFlag(ValvarelOperatingSystemFlag.Windows10) || installer.ValvarelOperatingSystem.HasFlag(ValvarelOperatingSystemFlag.Windows11))
        {
            // Windows 11 shares this part, and no separate win11 name exists.
            installerFileName += "win8-win81-win10-";
        }
        else if (installer.ValvarelOperatingSystem.HasFlag(ValvarelOperatingSystemFlag.Debian) || installer.ValvarelOperatingSystem.HasFlag(ValvarelOperatingSystemFlag.Linux) || installer.ValvarelOperatingSystem.HasFlag(ValvarelOperatingSystemFlag.Ubuntu))
        {
            installerFileName += "linux-";
        }
        else if (installer.ValvarelOperatingSystem.HasFlag(ValvarelOperatingSystemFlag.MacOS))
        {
            installerFileName += "macos-";
        }

        // Every architecture other than X86, including Undefined and Amd64, gets x64-.
        if (installer.Architecture == DeviceArchitecture.X86)
        {
            installerFileName += "x86-";
        }
        else
        {
            installerFileName += "x64-";
        }

        // With Language.Undefined the name keeps a trailing hyphen, for example
        // lansara-agent-win7-x64-.msi.
        switch (installer.Language)
        {
            case Language.English:
                installerFileName += "en";
                break;
            case Language.Turkish:
                installerFileName += "tr";
                break;
            case Language.Undefined:
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        if (addDebExtesion)
        {
            return installerFileName + ".deb";
        }
        if (addPkgExtension)
        {
            return installerFileName + ".pkg";
        }
        if (!addMsiExtension)
        {
            return installerFileName;
        }

        return installerFileName + ".msi";
    }

    /// <summary>
    /// Follows the same steps as GetInstallerFileName but has no Linux or macOS part. A Linux agent
    /// deployment for English on x64 traces to lansara-agent-x64-en.exe. The .exe extension is
    /// dropped only when addExeExtension is false.
    /// </summary>
    public static string GetDeploymentFileName(Deployment deployment, bool addExeExtension = true)
    {
        string installerFileName = "lansara-";

        // Throws ArgumentOutOfRangeException for any agent type not listed, such as Kiosk or
        // EndpointAntivirus.
        switch (deployment.AgentType)
        {
            case AgentType.Antivirus:
                installerFileName += "antivirus-";
                break;
            case AgentType.InternetSecurity:
                installerFileName += "internetsecurity-";
                break;
            case AgentType.EndpointSecurity:
                installerFileName += "endpointsecurity-";
                break;
            case AgentType.Agent:
                installerFileName += "agent-";
                break;
            case AgentType.Undefined:
            case AgentType.AndroidAntivirus:
            case AgentType.AppLocker:
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        // Windows7 is checked first, so a value that carries both Windows 7 and later flags gets
        // win7-.
        if (deployment.ValvarelOperatingSystem.HasFlag(ValvarelOperatingSystemFlag.Windows7))
        {
            installerFileName += "win7-";
        }
        else if (deployment.ValvarelOperatingSystem.HasFlag(ValvarelOperatingSystemFlag.Windows8) || deployment.ValvarelOperatingSystem.HasFlag(ValvarelOperatingSystemFlag.Windows81) || deployment.ValvarelOperatingSystem.HasFlag(ValvarelOperatingSystemFlag.Windows10) || deployment.ValvarelOperatingSystem.HasFlag(ValvarelOperatingSystemFlag.Windows11))
        {
            installerFileName += "win8-win81-win10-";
        }

        if (deployment.Architecture == DeviceArchitecture.X86)
        {
            installerFileName += "x86-";
        }
        else
        {
            installerFileName += "x64-";
        }

        // Any language other than English, Turkish or Undefined throws
        // ArgumentOutOfRangeException, so a new Language value needs a case here.
        switch (deployment.Language)
        {
            case Language.English:
                installerFileName += "en";
                break;
            case Language.Turkish:
                installerFileName += "tr";
                break;
            case Language.Undefined:
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return !addExeExtension ? installerFileName : installerFileName + ".exe";
    }
}
