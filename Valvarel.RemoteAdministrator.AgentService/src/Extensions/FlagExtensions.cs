/*
 * Converts the agent's model enumerations into the matching flag enumerations, one extension
 * method per pair. Each method is a switch that maps a value to the flag of the same name, with a
 * few exceptions. Any value not listed, including an integer cast to the enum with no named
 * member, throws ArgumentOutOfRangeException, so a new enum member must be added here before it
 * can be converted.
 */
using Valvarel.RemoteAdministrator.Models;
using System;

namespace Valvarel.RemoteAdministrator.AgentService.Extensions
{
    public static class FlagExtensions
    {
        /// <summary>
        /// Maps each named agent type to the flag of the same name.
        /// </summary>
        public static AppTypeFlag GetAppTypeFlag(this AgentType self)
        {
            switch (self)
            {
                // Unknown becomes the empty None flag rather than a flag of its own.
                case AgentType.Unknown:
                    return AppTypeFlag.None;
                case AgentType.RemoteMonitoringManagement:
                    return AppTypeFlag.RemoteMonitoringManagement;
                case AgentType.RemoteClient:
                    return AppTypeFlag.RemoteClient;
                case AgentType.RemoteControl:
                    return AppTypeFlag.RemoteControl;
                case AgentType.RemoteAgent:
                    return AppTypeFlag.RemoteAgent;
                case AgentType.RemoteServer:
                    return AppTypeFlag.RemoteServer;
                case AgentType.RemoteOperationsSecurityCenter:
                    return AppTypeFlag.RemoteOperationsSecurityCenter;
                case AgentType.RemotePortableServices:
                    return AppTypeFlag.RemotePortableServices;
                case AgentType.RemoteBackup:
                    return AppTypeFlag.RemoteBackup;
                case AgentType.RemoteBossEnterprise:
                    return AppTypeFlag.RemoteBossEnterprise;
                case AgentType.RemoteManagement:
                    return AppTypeFlag.RemoteManagement;
                case AgentType.RemoteSecureBrowser:
                    return AppTypeFlag.RemoteSecureBrowser;
                case AgentType.RemoteScada:
                    return AppTypeFlag.RemoteScada;
                case AgentType.RemoteMobileManager:
                    return AppTypeFlag.RemoteMobileManager;
                case AgentType.RemoteCustomerSatisfactionSurvey:
                    return AppTypeFlag.RemoteCustomerSatisfactionSurvey;
                case AgentType.RemoteEmbeddedSandboxSolution:
                    return AppTypeFlag.RemoteEmbeddedSandboxSolution;
                case AgentType.RemoteTreePanel:
                    return AppTypeFlag.RemoteTreePanel;
                case AgentType.RemoteBilgeView:
                    return AppTypeFlag.RemoteBilgeView;
                case AgentType.RemoteWindowsEventLogs:
                    return AppTypeFlag.RemoteWindowsEventLogs;
                case AgentType.RemoteClientRxAdmin:
                    return AppTypeFlag.RemoteClientRxAdmin;
                case AgentType.RemotePatchManagement:
                    return AppTypeFlag.RemotePatchManagement;
                // Reached by any agent type added later but not listed here, and by undefined
                // numeric values.
                default:
                    throw new ArgumentOutOfRangeException(nameof(self), self, null);
            }
        }

        /// <summary>
        /// Reduces a device architecture to the x86 or x64 flag, or to Unknown.
        /// </summary>
        public static ArchitectureFlag GetArchitectureFlag(this DeviceArchitecture self)
        {
            // ARM64EC is folded into ARM64 first so that it takes the same case below.
            if (self == DeviceArchitecture.ARM64EC)
            {
                self = DeviceArchitecture.ARM64;
            }
            switch (self)
            {
                case DeviceArchitecture.Unknown:
                    return ArchitectureFlag.Unknown;
                case DeviceArchitecture.x86:
                    return ArchitectureFlag.x86;
                case DeviceArchitecture.x64:
                // Both ARM64 and ARM64EC report the x64 flag, since no ARM flag is produced here.
                case DeviceArchitecture.ARM64:
                    return ArchitectureFlag.x64;
                // Any other architecture value throws instead of falling back to Unknown.
                default:
                    throw new ArgumentOutOfRangeException(nameof(self), self, null);
            }
        }

        /// <summary>
        /// Maps each supported operating system to its flag of the same name.
        /// </summary>
        public static ValvarelOperatingSystemFlag GetValvarelOperatingSystemFlag(this ValvarelOperatingSystem self)
        {
            switch (self)
            {
                // Unknown becomes None, the one case whose flag name differs.
                case ValvarelOperatingSystem.Unknown:
                    return ValvarelOperatingSystemFlag.None;

                case ValvarelOperatingSystem.WindowsXp:
                    return ValvarelOperatingSystemFlag.WindowsXp;

                case ValvarelOperatingSystem.WindowsXpEmbedded:
                    return ValvarelOperatingSystemFlag.WindowsXpEmbedded;

                case ValvarelOperatingSystem.WindowsVista:
                    return ValvarelOperatingSystemFlag.WindowsVista;

                case ValvarelOperatingSystem.WindowsServer2003:
                    return ValvarelOperatingSystemFlag.WindowsServer2003;

                case ValvarelOperatingSystem.Windows2000:
                    return ValvarelOperatingSystemFlag.Windows2000;

                case ValvarelOperatingSystem.Windows7:
                    return ValvarelOperatingSystemFlag.Windows7;

                case ValvarelOperatingSystem.WindowsServer2008:
                    return ValvarelOperatingSystemFlag.WindowsServer2008;

                case ValvarelOperatingSystem.Windows8:
                    return ValvarelOperatingSystemFlag.Windows8;

                case ValvarelOperatingSystem.Windows81:
                    return ValvarelOperatingSystemFlag.Windows81;

                case ValvarelOperatingSystem.Windows10:
                    return ValvarelOperatingSystemFlag.Windows10;

                case ValvarelOperatingSystem.Windows11:
                    return ValvarelOperatingSystemFlag.Windows11;

                case ValvarelOperatingSystem.WindowsServer2019:
                    return ValvarelOperatingSystemFlag.WindowsServer2019;

                case ValvarelOperatingSystem.WindowsServer2022:
                    return ValvarelOperatingSystemFlag.WindowsServer2022;

                // Operating systems missing from this list, such as a Windows Server release not
                // named above, throw here rather than mapping to None.
                default:
                    throw new ArgumentOutOfRangeException(nameof(self), self, null);
            }
        }
    }
}
