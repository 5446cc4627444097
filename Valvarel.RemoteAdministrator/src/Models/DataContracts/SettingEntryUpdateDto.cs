/*
 * Carries one setting key and value for an update, each validated to at most 2000 characters, with
 * its own error messages.
 */
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
	/// <summary>
	/// DataContract object for SettingEntry
	/// </summary>
	public class SettingEntryUpdateDto
	{
		[StringLength(2000, ErrorMessage = "Setting Entry Update Key must be max 2000 characters.")]
		public string Key { get; set; }

		[StringLength(2000, ErrorMessage = "Setting Entry Update Value must be max 2000 characters.")]
		public string Value { get; set; }
	}
}
