/*
 * Groups a ClaimsIdentity, a User entity and a first-login flag in one object.
 */
using System.Security.Claims;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class UserIdentity
{
    public ClaimsIdentity ClaimsIdentity { get; set; }

    public User User { get; set; }

    public bool IsFirstLogin { get; set; }
}
