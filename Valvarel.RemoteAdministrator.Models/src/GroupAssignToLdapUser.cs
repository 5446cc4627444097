/*
 * Carries a list of nullable ids to assign to an LDAP user.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class GroupAssignToLdapUser
{
    public List<Guid?> IdList { get; set; }
}
