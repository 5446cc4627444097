/*
 * Builds a settings object from key and value entries. Initializers set the defaults, several of
 * them from GeneralVariables. The constructor then reflects over every public property and takes
 * the first entry whose key equals the property name. It parses that entry for bool, int and long
 * properties and assigns the raw text otherwise. Properties with no entry keep their defaults, and
 * a failure while setting a value is rethrown as a new exception with a message from
 * ExceptionHandler.
 */
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class SettingDto
    {
        public string ClientUninstallPassword { get; set; } = GeneralVariables.ClientUninstallPasswordRestore;

        public bool AllowAutoUpdate { get; set; } = true;
        public bool RealTimeAtStart { get; set; } = true;
        public bool SystemProtectionActive { get; set; } = true;
        public bool WebProtectionActive { get; set; } = true;
        public bool FirewallActive { get; set; } = true;
        public bool EmailProtectionActive { get; set; } = true;

        public string AutoUpdatePeriod { get; set; } = "1";
        public bool AskBeforeDownloadUpdate { get; set; } = true;

        public bool UpdateModuleAuto { get; set; } = true;

        /// <summary>
        /// These int defaults come from GeneralVariables; an entry that is present but unparseable
        /// replaces them with 0, not with the default.
        /// </summary>
        public int MaximumLocationHistory { get; set; } = GeneralVariables.MaximumLocationHistoryCountRestore;

        public int MaxDeviceRegistrationRight { get; set; } = GeneralVariables.MaxDeviceRegistrationRightRestore;

        public bool CloudScanEnable { get; set; } = true;

        public int MaxDayForNotConnectedDevicesToDelete { get; set; } = GeneralVariables.MaxDayForNotConnectedDevicesToDelete;

        public int MaxInactivityDays { get; set; } = GeneralVariables.MaxInactivityDays;

        public int MaxFailedLoginAttemptsCaptcha { get; set; } = GeneralVariables.MaxFailedLoginAttemptsRestoreCaptcha;

        public int MaxFailedLoginAttempts { get; set; } = GeneralVariables.MaxFailedLoginAttemptsRestore;

        /// <summary>
        /// settings must not be null: there is no null guard here, and the lookup runs outside the
        /// try block.
        /// </summary>
        public SettingDto(IEnumerable<SettingEntry> settings)
        {
            var props = GetType().GetTypeInfo().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var propInfo in props)
            {
                // Matches the key exactly and case-sensitively; duplicate entries after the first
                // are ignored.
                var setting = settings.FirstOrDefault(x => x.Key == propInfo.Name);

                try
                {
                    if (setting != null)
                    {
                        if (propInfo.PropertyType == typeof(bool))
                        {
                            bool result = false;
                            // The parse result is written even when parsing fails, so text such as
                            // "1" turns a true default like UpdateModuleAuto into false.
                            bool.TryParse(setting.Value, out result);
                            propInfo.SetValue(this, result);
                        }
                        else if (propInfo.PropertyType == typeof(int))
                        {
                            int result = 0;
                            // Text that int.TryParse rejects, including values beyond
                            // int.MaxValue, writes 0 over defaults such as MaxInactivityDays.
                            int.TryParse(setting.Value, out result);
                            propInfo.SetValue(this, result);
                        }
                        else if (propInfo.PropertyType == typeof(long))
                        {
                            long result = 0;
                            // No property of this class is declared long, so this branch is
                            // reached only if one is added.
                            long.TryParse(setting.Value, out result);
                            propInfo.SetValue(this, result);
                        }
                        else
                            propInfo.SetValue(this, setting.Value);
                    }
                }
                catch (Exception ex)
                {
                    // Only the message text survives in the new exception, and the first failing
                    // property ends construction.
                    throw new Exception(ExceptionHandler.GetExceptionMessage(ex, weltaRel.ExceptionHandler.Models.Language.Turkish));
                }
            }
        }


        /// <summary>
        /// Node identity and parent-node values are plain strings, copied as text from their
        /// entries.
        /// </summary>
        public string NodeUuid { get; set; }
        public string NodeSecret { get; set; }
        public string ParentNodeHostAddress { get; set; }
        public string ParentNodeSecret { get; set; }
        public string ExcludedExtensions { get; set; }

        public string ExcludedPaths { get; set; }

        public string ExcludedLinuxProcesses { get; set; }

        public string ExcludedWindowsProcesses { get; set; }

        public string MaxFileSizeForScanning { get; set; }

        public string UpdateSettings { get; set; }

        public string LicenseKey { get; set; }
        public string BlackList { get; set; }

        public bool CloseNotifications { get; set; }
        public string WhiteList { get; set; }

        public string TrustedUsbList { get; set; }

        public string ThreatDetectionAction { get; set; }
        public bool AutoScanUsb { get; set; }

        public string UpdateServers { get; set; }

        public bool EnableExternalDriveManagement { get; set; }

        public string UpdateModuleServer { get; set; }

        public string UpdateModuleUsername { get; set; }

        public string UpdateModulePassword { get; set; }

        public bool SilentModeActive { get; set; }

        public string RemovableMediaScanType { get; set; }
        public string FileTypeToScan { get; set; }

        public bool OnlyUserRegisterDevice { get; set; }

        public string RemoteAdministratorUrl { get; set; }

        public bool IpBasedAuthEnabled { get; set; }
        public bool MaxFailedLoginAttemptsEnableCaptcha { get; set; }
        public bool MaxFailedLoginAttemptsEnable { get; set; }

        public bool UpdateServerSchedulable { get; set; }
        public string SchedulableUpdateSettings { get; set; }
        /// <summary>
        /// Declared as a string here, so its entry is copied as text rather than parsed as a bool,
        /// as SettingAgentDto does.
        /// </summary>
        public string RealtimeProtectionActive { get; set; }
    }
}
