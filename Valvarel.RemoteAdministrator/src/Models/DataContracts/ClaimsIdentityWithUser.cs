/*
 * Bundles a claims identity with its User entity and a flag for a first login.
 */
using Valvarel.RemoteAdministrator.Models;
using System.Security.Claims;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class ClaimsIdentityWithUser
    {
        public ClaimsIdentity ClaimsIdentity { get; set; }
        public User User { get; set; }
        public bool IsFistLogin { get; set; }
    }
}
