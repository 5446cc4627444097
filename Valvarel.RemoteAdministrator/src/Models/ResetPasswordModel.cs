/*
 * Input for resetting a user's password with a token. Data-annotation validation caps the token at
 * 36 characters and both password fields at 10240.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models
{
    public class ResetPasswordModel
    {
        public Guid UserId { get; set; }
        [StringLength(36, ErrorMessage = "Token must be max 36 characters")]
        public string Token { get; set; }
        [StringLength(10240, ErrorMessage = "NewPassword must be max 10240 characters.")]
        public string NewPassword { get; set; }
        [StringLength(10240, ErrorMessage = "ConfirmPassword must be max 10240 characters.")]
        public string ConfirmPassword { get; set; }
    }
}
