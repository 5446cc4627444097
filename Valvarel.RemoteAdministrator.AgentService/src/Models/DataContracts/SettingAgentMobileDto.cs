/*
 * Fills a mobile agent's settings from key and value entries, after property initializers have set
 * the defaults. The constructor reflects over the public properties and takes, for each one, the
 * first entry with the same key. It parses that entry for bool, int and DateTime properties, and
 * assigns its text directly for any other type.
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
    public class SettingAgentMobileDto
    {
        public string ClientUninstallPassword { get; set; } = GeneralVariables.ClientUninstallPasswordRestore;

        public bool AllowAutoUpdate { get; set; } = true;
        public bool RealTimeAtStart { get; set; } = true;
        public bool SystemProtectionActive { get; set; } = true;
        public bool CloudScanEnable { get; set; } = true;

        /// <summary>
        /// settings must not be null: the FirstOrDefault lookup sits outside the try block, so a
        /// null list throws ArgumentNullException on the first property instead of the rethrown
        /// message.
        /// </summary>
        public SettingAgentMobileDto(IEnumerable<SettingEntry> settings)
        {
            var props = GetType().GetTypeInfo().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var propInfo in props)
            {
                // Matches the key exactly and case-sensitively; with duplicate keys, only the
                // first entry counts.
                var setting = settings.FirstOrDefault(x => x.Key == propInfo.Name);

                try
                {
                    if (setting != null)
                    {
                        if (propInfo.PropertyType == typeof(bool))
                        {
                            bool result;
                            // An unrecognised value such as "on" writes false, replacing a true
                            // default such as CloudScanEnable.
                            bool.TryParse(setting.Value, out result);
                            propInfo.SetValue(this, result);
                        }
                        else if (propInfo.PropertyType == typeof(int))
                        {
                            int result;
                            int.TryParse(setting.Value, out result);
                            propInfo.SetValue(this, result);
                        }
                        else if (propInfo.PropertyType == typeof(DateTime))
                        {
                            DateTime result;
                            // DateTime.TryParse uses the current culture, so the same text can
                            // parse differently on hosts configured differently; a failed parse
                            // writes DateTime.MinValue.
                            DateTime.TryParse(setting.Value, out result);
                            propInfo.SetValue(this, result);
                        }
                        else
                            propInfo.SetValue(this, setting.Value);
                    }
                }
                catch (Exception ex)
                {
                    // Wraps any failure into a new exception that carries only the localized
                    // message text.
                    throw new Exception(ExceptionHandler.GetExceptionMessage(ex, weltaRel.ExceptionHandler.Models.Language.Turkish));
                }
            }
        }

        public string ExcludedExtensions { get; set; }

        public string ExcludedPaths { get; set; }

        public string MaxFileSizeForScanning { get; set; }

        public string UpdateSettings { get; set; }

        public string LicenseKey { get; set; }
        public string BlackList { get; set; }

        public bool CloseNotifications { get; set; }
        public string WhiteList { get; set; }


        public string ThreatDetectionAction { get; set; }

        public string UpdateServers { get; set; }

        public string FileTypeToScan { get; set; }

        public string RemoteAdministratorUrl { get; set; }

        public DateTime LicenseActivationTime { get; set; }
        public DateTime LicenseExpireTime { get; set; }
        public long LicenseExpireTimeLong { get; set; }
        public int LicenseAppType { get; set; }
    }
}
