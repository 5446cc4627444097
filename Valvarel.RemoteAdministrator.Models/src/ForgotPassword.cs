/*
 * Carries a password reset request: username, license key, new password and a flag for whether the
 * details matched; validation limits each string's length.
 */
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models;

public class ForgotPassword
{
    [StringLength(100, ErrorMessage = "Forgot Username must be max 100 characters.")]
    public string UserName { get; set; }
    [StringLength(2000, ErrorMessage = "Forgot LicenseKey must be max 2000 characters.")]
    public string LicenseKey { get; set; }
    public bool IsInfoCorrect { get; set; }
    [StringLength(10240, ErrorMessage = "Forgot NewPassword must be max 10240 characters.")]
    public string NewPassword { get; set; }
}
