/*
 * Builds the settings view for mobile agents from stored key/value entries, using the same
 * name-matching reflection as the desktop agent view but over a smaller property set. Initializer
 * defaults stand until an entry whose Key equals a property name replaces them with the parsed
 * value.
 */
using Valvarel.RemoteAdministrator.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
	public class SettingAgentMobileDto
	{
		public string ClientUninstallPassword { get; set; } = GeneralVariables.ClientUninstallPasswordRestore;
		public bool AllowAutoUpdate { get; set; } = true;
		public bool RealTimeAtStart { get; set; } = true;
		public bool SystemProtectionActive { get; set; } = true;
		public bool CloudScanEnable { get; set; } = true;
		/// <summary>
		/// Duplicate keys resolve to the first entry; keys must match property names exactly,
		/// including case.
		/// </summary>
		public SettingAgentMobileDto(IEnumerable<SettingEntry> settings)
		{
			PropertyInfo[] properties = GetType().GetTypeInfo().GetProperties(BindingFlags.Instance | BindingFlags.Public);

			foreach (PropertyInfo propInfo in properties)
			{
				SettingEntry setting = settings.FirstOrDefault(x => x.Key == propInfo.Name);

				try
				{
					if (setting != null)
					{
						if (propInfo.PropertyType == typeof(bool))
						{
							// An unparsable value yields false, replacing the default of true that
							// the initializers set.
							bool.TryParse(setting.Value, out var result);

							propInfo.SetValue(this, result);
						}
						else if (propInfo.PropertyType == typeof(int))
						{
							int.TryParse(setting.Value, out var result);

							propInfo.SetValue(this, result);
						}
						else if (propInfo.PropertyType == typeof(DateTime))
						{
							// DateTime.TryParse reads with the current culture; text it cannot
							// read leaves DateTime.MinValue in the property.
							DateTime.TryParse(setting.Value, out DateTime date);

							propInfo.SetValue(this, date);
						}
						else
						{
							propInfo.SetValue(this, setting.Value);
						}
					}
				}
				catch (Exception ex)
				{
					// Wraps any failure in a plain Exception carrying only the handler's message
					// text.
					throw new Exception(weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(ex));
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
