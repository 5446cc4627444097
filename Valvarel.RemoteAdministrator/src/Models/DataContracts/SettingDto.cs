/*
 * Builds the full settings view used by the administration side from stored key/value entries.
 * Beyond the agent-facing values it holds node identity and parent-node connection fields,
 * login-attempt limits, device clean-up and automatic super-agent thresholds, and update-module
 * credentials. Each public property starts from its initializer or type default. The constructor
 * replaces it when an entry's Key equals the property's name, converting the text to bool, int or
 * long as the property requires.
 */
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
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
		public bool RealtimeProtectionActive { get; set; } = true;
		public string AutoUpdatePeriod { get; set; } = "1";
		public bool AskBeforeDownloadUpdate { get; set; } = true;
		public bool UpdateModuleAuto { get; set; } = true;
		public int MaximumLocationHistory { get; set; } = GeneralVariables.MaximumLocationHistoryCountRestore;
		public int MaxDeviceRegistrationRight { get; set; } = GeneralVariables.MaxDeviceRegistrationRightRestore;
		public bool CloudScanEnable { get; set; } = true;
		public int MaxDayForNotConnectedDevicesToDelete { get; set; } = GeneralVariables.MaxDayForNotConnectedDevicesToDelete;
		public int MaxInactivityDays { get; set; } = GeneralVariables.MaxInactivityDays;
		/// <summary>
		/// This and MaxFailedLoginAttempts both default to the same GeneralVariables value,
		/// MaxFailedLoginAttemptsRestore.
		/// </summary>
		public int MaxFailedLoginAttemptsCaptcha { get; set; } = GeneralVariables.MaxFailedLoginAttemptsRestore;
		public int MaxFailedLoginAttempts { get; set; } = GeneralVariables.MaxFailedLoginAttemptsRestore;
		/// <summary>
		/// Both interval defaults call into ValvarelWebHost on each construction rather than using
		/// a fixed value.
		/// </summary>
		public int RequestSyncTimeInterval { get; set; } = ValvarelWebHost.RemoteSyncTimeInterval();
		public int RemoteCheckRequestTimeInterval { get; set; } = ValvarelWebHost.RemoteCheckRequestTimeInterval();
		public int MinDevicesForAutoSuperAgent { get; set; } = GeneralVariables.MinDevicesForAutoSuperAgent;
		public int MaxAutoSuperAgents { get; set; } = GeneralVariables.MaxAutoSuperAgents;
		/// <summary>
		/// Properties are read by reflection, so adding a property with a matching entry key is
		/// enough to have it filled; settings must not be null because the lookup runs outside the
		/// try.
		/// </summary>
		public SettingDto(IEnumerable<SettingEntry> settings)
		{
			PropertyInfo[] properties = GetType().GetTypeInfo().GetProperties(BindingFlags.Instance | BindingFlags.Public);

			foreach (PropertyInfo propInfo in properties)
			{
				// Exact, case-sensitive match on the property name; when several entries share a
				// key the first one wins.
				SettingEntry setting = settings.FirstOrDefault(x => x.Key == propInfo.Name);

				try
				{
					if (setting != null)
					{
						if (propInfo.PropertyType == typeof(bool))
						{
							bool result = false;

							// Unreadable text leaves false; with bool properties such as
							// FirewallActive defaulting to true, an entry of "on" turns the
							// setting off.
							bool.TryParse(setting.Value, out result);

							propInfo.SetValue(this, result);
						}
						else if (propInfo.PropertyType == typeof(int))
						{
							int result = 0;

							// Unreadable or out-of-range text leaves 0, so an entry of "ten" for
							// MaxInactivityDays sets it to 0, not to its default.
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
							// All other properties here are strings and receive the entry's text
							// as it is.
							propInfo.SetValue(this, setting.Value);
						}
					}
				}
				catch (Exception ex)
				{
					// The rethrown Exception keeps only the formatted message, not the original
					// exception.
					throw new Exception(weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(ex));
				}
			}
		}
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
		public bool BlockMediaScan { get; set; }
		public string UpdateModuleServer { get; set; }
		public string UpdateModuleUsername { get; set; }
		public string UpdateModulePassword { get; set; }
		public bool SilentModeActive { get; set; }
		public string RemovableMediaScanType { get; set; }
		public string FileTypeToScan { get; set; }
		public bool OnlyUserRegisterDevice { get; set; }
		public string RemoteAdministratorUrl { get; set; }
		public bool IpBasedAuthEnabled { get; set; }
		/// <summary>
		/// Flags without an initializer, such as these two, are false unless an entry sets them.
		/// </summary>
		public bool MaxFailedLoginAttemptsEnableCaptcha { get; set; }
		public bool MaxFailedLoginAttemptsEnable { get; set; }
		public string DatabaseCleanup { get; set; }
		public bool AutomaticSuperAgent { get; set; }
		public bool UpdateServerSchedulable { get; set; }
		public string SchedulableUpdateSettings { get; set; }

	}
}
