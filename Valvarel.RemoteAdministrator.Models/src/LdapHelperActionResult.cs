/*
 * Outcome codes 1–5 for an LDAP helper action, with 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum LdapHelperActionResult
{
    Undefined = 0,
    NotFound = 1,
    NoContent = 2,
    FoundUsers = 3,
    NoNewUsers = 4,
    BadRequest = 5,
}
