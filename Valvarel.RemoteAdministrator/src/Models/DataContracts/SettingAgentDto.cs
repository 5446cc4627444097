/*
 * Builds the settings view sent to agents from stored key/value setting entries. Every public
 * property first takes its initializer value, or the type default when it has none. The
 * constructor then looks for an entry whose Key equals the property's name and, when one exists,
 * replaces the property with the entry's text converted to the property's type. Properties without
 * a matching entry keep their defaults, so an empty settings list yields an object made only of
 * defaults.
 */
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
	public class SettingAgentDto
	{
		public string ClientUninstallPassword { get; set; } = GeneralVariables.ClientUninstallPasswordRestore;
		public bool AllowAutoUpdate { get; set; } = true;
		public bool RealTimeAtStart { get; set; } = true;
		public bool SystemProtectionActive { get; set; } = true;
		public bool WebProtectionActive { get; set; } = true;
		public bool FirewallActive { get; set; } = true;
		public bool EmailProtectionActive { get; set; } = true;
		public bool RealtimeProtectionActive { get; set; } = true;
		public string AutoUpdatePeriod { get; set; } = "1";
		public int MaximumLocationHistory { get; set; } = GeneralVariables.MaximumLocationHistoryCountRestore;
		/// <summary>
		/// Evaluated on every construction, so these two defaults follow whatever the web host
		/// reports at that moment.
		/// </summary>
		public int RequestSyncTimeInterval { get; set; } = ValvarelWebHost.RemoteSyncTimeInterval();
		public int RemoteCheckRequestTimeInterval { get; set; } = ValvarelWebHost.RemoteCheckRequestTimeInterval();
		public bool CloudScanEnable { get; set; } = true;
		/// <summary>
		/// Initializers have already run when this body starts, so parsing only overrides defaults;
		/// settings must not be null, since FirstOrDefault is called outside the try.
		/// </summary>
		public SettingAgentDto(IEnumerable<SettingEntry> settings)
		{
			PropertyInfo[] properties = GetType().GetTypeInfo().GetProperties(BindingFlags.Instance | BindingFlags.Public);

			foreach (PropertyInfo propInfo in properties)
			{
				// String == is ordinal and case-sensitive, so an entry keyed "allowAutoUpdate" is
				// ignored; with duplicate keys only the first entry counts.
				SettingEntry setting = settings.FirstOrDefault(x => x.Key == propInfo.Name);

				try
				{
					if (setting != null)
					{
						if (propInfo.PropertyType == typeof(bool))
						{
							bool result = false;

							// bool.TryParse ignores case, so "True" and "true" both give true, but
							// an unparsable value such as "yes" leaves false and overrides a
							// default of true.
							bool.TryParse(setting.Value, out result);

							propInfo.SetValue(this, result);
						}
						else if (propInfo.PropertyType == typeof(int))
						{
							int result = 0;

							// Non-numeric or out-of-range text, for example "3000000000", leaves 0
							// rather than keeping the initializer default.
							int.TryParse(setting.Value, out result);

							propInfo.SetValue(this, result);
						}
						else if (propInfo.PropertyType == typeof(long))
						{
							long result = 0;

							long.TryParse(setting.Value, out result);

							propInfo.SetValue(this, result);
						}
						else
						{
							// Every remaining property here is a string, so the raw value is
							// stored unchanged, including null.
							propInfo.SetValue(this, setting.Value);
						}
					}
				}
				catch (Exception ex)
				{
					// Only the message built by GetExceptionMessage is passed on; the new
					// exception carries no inner exception.
					throw new Exception(weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(ex));
				}
			}
		}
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
		public string ThreatDetectionAction { get; set; }
		public bool AutoScanUsb { get; set; }
		public string UpdateServers { get; set; }
		public bool EnableExternalDriveManagement { get; set; }
		public bool SilentModeActive { get; set; }
		public string RemovableMediaScanType { get; set; }
		public string RemoteAdministratorUrl { get; set; }
		public string ClientRestrictionPassword { get; set; }
		public bool IsArchiveScanEnabled { get; set; }
		public bool BlockMediaScan { get; set; }
		public string QDellInterval { get; set; }
		public string LogServerSelectionHour { get; set; }
		public string IsSendToAllServers { get; set; }
		public string LogServers { get; set; }
		public bool UpdateServerSchedulable { get; set; }
		public string SchedulableUpdateSettings { get; set; }
		public string LicenseKey { get; set; }
		public string LicenseExpireTime { get; set; }
		public long LicenseExpireTimeLong { get; set; }
		public int LicenseCloudScanType { get; set; }
		public long CloudScanFileMB { get; set; }
		public long CloudScanHashMB { get; set; }
	}
}
