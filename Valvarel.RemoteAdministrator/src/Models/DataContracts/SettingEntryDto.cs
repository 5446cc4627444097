/*
 * Carries one setting key and value, with data-annotation validation capping each at 2000
 * characters; a null value still passes StringLength.
 */
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
	/// <summary>
	/// DataContract object for SettingEntry
	/// </summary>
	public class SettingEntryDto
	{
		[StringLength(2000, ErrorMessage = "Setting Entry Key must be max 2000 characters.")]
		public string Key { get; set; }

		[StringLength(2000, ErrorMessage = "Setting Entry Value must be max 2000 characters.")]
		public string Value { get; set; }
	}
}
