/*
 * Builds an agent's settings object from a list of key and value entries. Property initializers
 * set defaults first. The constructor then uses reflection: for each public property, it finds the
 * first entry whose key equals the property name. It parses that entry's text into bool, int or
 * long, or copies it for string properties. Properties without a matching entry keep their
 * defaults, a null list leaves every default in place, and any failure while setting a value is
 * rethrown as a new exception whose message comes from ExceptionHandler.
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
    public class SettingAgentDto
    {
        /// <summary>
        /// The default comes from GeneralVariables and is replaced only when a
        /// ClientUninstallPassword entry is present.
        /// </summary>
        public string ClientUninstallPassword { get; set; } = GeneralVariables.ClientUninstallPasswordRestore;

        public bool AllowAutoUpdate { get; set; } = true;
        public bool RealTimeAtStart { get; set; } = true;
        public bool SystemProtectionActive { get; set; } = true;
        public bool WebProtectionActive { get; set; } = true;
        public bool FirewallActive { get; set; } = true;
        public bool EmailProtectionActive { get; set; } = true;

        /// <summary>
        /// Kept as a string, so a matching entry is copied as text with no numeric check.
        /// </summary>
        public string AutoUpdatePeriod { get; set; } = "1";

        /// <summary>
        /// An entry that int.TryParse rejects, such as "ten" or a value above int.MaxValue, sets
        /// this to 0 rather than keeping the default.
        /// </summary>
        public int MaximumLocationHistory { get; set; } = GeneralVariables.MaximumLocationHistoryCountRestore;

        public bool CloudScanEnable { get; set; } = true;
        public bool RealtimeProtectionActive { get; set; } = true;

        /// <summary>
        /// Initializers have already run when this body starts, so only properties with a matching
        /// entry change; duplicate keys are allowed, but only the first match is used.
        /// </summary>
        public SettingAgentDto(IEnumerable<SettingEntry> settings)
        {
            // Unlike SettingAgentMobileDto and SettingDto, a null list is accepted here and leaves
            // all initializer defaults untouched.
            if (settings == null)
                return;

            // Every public instance property is checked, including lists and read-only ones, so
            // adding a property adds a settings key.
            var props = GetType().GetTypeInfo().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var propInfo in props)
            {
                // Uses the exact, case-sensitive comparison of ==, so "allowAutoUpdate" does not
                // match AllowAutoUpdate; the whole list is scanned again for each property.
                var setting = settings.FirstOrDefault(x => x.Key == propInfo.Name);

                try
                {
                    if (setting != null)
                    {
                        // Type checks are exact, so a nullable or enum property would match no
                        // branch and be left unset.
                        if (propInfo.PropertyType == typeof(bool))
                        {
                            bool result = false;
                            // The result is written even when parsing fails: bool.TryParse rejects
                            // "yes" or "1", so AllowAutoUpdate, whose default is true, becomes
                            // false; "true" and "FALSE" are accepted in any letter case.
                            bool.TryParse(setting.Value, out result);
                            propInfo.SetValue(this, result);
                        }
                        else if (propInfo.PropertyType == typeof(int))
                        {
                            int result = 0;
                            // Unparseable or out-of-range text writes 0, for example "12a" or
                            // "3000000000".
                            int.TryParse(setting.Value, out result);
                            propInfo.SetValue(this, result);
                        }
                        else if (propInfo.PropertyType == typeof(long))
                        {
                            long result = 0;
                            // long takes larger values than int: "5000000000" parses for
                            // CloudScanFileMB, but would give 0 in an int property.
                            long.TryParse(setting.Value, out result);
                            propInfo.SetValue(this, result);
                        }
                        else if (propInfo.PropertyType == typeof(string))
                            propInfo.SetValue(this, setting.Value);
                    }
                }
                catch (Exception ex)
                {
                    // The replacement exception carries only the message text from
                    // ExceptionHandler.GetExceptionMessage, built for the Turkish language value,
                    // and the first failing property ends construction.
                    throw new Exception(ExceptionHandler.GetExceptionMessage(ex, weltaRel.ExceptionHandler.Models.Language.Turkish));
                }
            }
        }

        /// <summary>
        /// This is a List, so the string fallback does not copy a matching settings key into it.
        /// </summary>
        public List<string> PolicyVersion { get; set; }

        public string FirewallRules { get; set; }

        public string ExcludedExtensions { get; set; }

        public string ExcludedPaths { get; set; }

        public string ExcludedLinuxProcesses { get; set; }

        public string ExcludedWindowsProcesses { get; set; }

        public string MaxFileSizeForScanning { get; set; }

        public string UpdateSettings { get; set; }
        public string BlackList { get; set; }

        public bool CloseNotifications { get; set; }
        public string WhiteList { get; set; }

        public string TrustedUsbList { get; set; }
        public bool LogOfInternetActivities { get; set; }

        public string ThreatDetectionAction { get; set; }
        public bool AutoScanUsb { get; set; }

        public string UpdateServers { get; set; }

        public bool EnableExternalDriveManagement { get; set; }

        public bool SilentModeActive { get; set; }

        public string RemovableMediaScanType { get; set; }

        public string RemoteAdministratorUrl { get; set; }

        public string ClientRestrictionPassword { get; set; }
        public string ClientRestrictionPasswordPlaces { get; set; }

        public bool IsArchiveScanEnabled { get; set; }

        public bool BlockMediaScan { get; set; }

        public string ProxyInformation { get; set; }
        public string EnableDeviceControl { get; set; }

        public string ProtectionType { get; set; }
        public string DefaultExternalMediaType { get; set; }

        public string CustomSandboxUrl { get; set; }

        public bool IsOutOfOfficeEnabled { get; set; }

        public bool IsAssignToUserEnabled { get; set; }
        public string UserNameForUserPolicy { get; set; }

        public string ScheduledTasks { get; set; }

        public string LogServerSelectionHour { get; set; }

        public string IsSendToAllServers { get; set; }
        public string LogServers { get; set; }

        public string QDelInterval { get; set; }

        /// <summary>
        /// Has no initializer, so it is 0 unless an entry is present, and it is parsed with
        /// int.TryParse.
        /// </summary>
        public int RedisLastVersion { get; set; }
        public bool UpdateServerSchedulable { get; set; }
        public string SchedulableUpdateSettings { get; set; }
        public string LogInformation { get; set; }
        public string LicenseKey { get; set; }
        public string LicenseExpireTime { get; set; }
        /// <summary>
        /// LicenseExpireTime, kept as text, and this long form are each filled from their own keys;
        /// nothing here derives one from the other.
        /// </summary>
        public long LicenseExpireTimeLong { get; set; }
        public int LicenseCloudScanType { get; set; }
        public long CloudScanFileMB { get; set; }
        public long CloudScanHashMB { get; set; }
    }
}
