/*
 * Carries an uninstall password key, which validation rejects when it is longer than 2000
 * characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class UninstallPasswordDto
    {
        [StringLength(2000, ErrorMessage = "Uninstall Password Key must be max 2000 characters.")]
        public string Key { get; set; }
    }
}
