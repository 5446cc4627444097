/*
 * Holds password policy settings: a minimum length, which character classes are required, and an
 * expiry in days, with no mapping profile defined here.
 */
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class PasswordPolicyDto
    {
        public int MinLength { get; set; }
        public bool RequireUpperCase { get; set; }
        public bool RequireLowerCase { get; set; }
        public bool RequireNumber { get; set; }
        public bool RequireSpecialChar { get; set; }
        public int PasswordExpiryDays { get; set; }
        
    }
}
