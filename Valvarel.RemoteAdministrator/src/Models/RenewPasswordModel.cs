/*
 * Input for changing a password: the current password, the new one and its confirmation.
 * Data-annotation validation caps each at 10240 characters, and a null value passes that check.
 */
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models
{
    public class RenewPasswordModel
    {
        [StringLength(10240, ErrorMessage = "Password must be max 10240 characters.")]
        public string OldPassword { get; set; }
        [StringLength(10240, ErrorMessage = "Password must be max 10240 characters.")]
        public string NewPassword { get; set; }
        [StringLength(10240, ErrorMessage = "Password must be max 10240 characters.")]
        public string ConfirmPassword { get; set; }
    }
}
