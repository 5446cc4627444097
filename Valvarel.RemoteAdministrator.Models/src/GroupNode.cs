/*
 * Flat view of one group, where ParentId links nodes into a tree, with its type, reseller type and
 * flags for LDAP sync, license and mobile link.
 */
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models;

public class GroupNode
{
    public Guid Id { get; set; }

    public Guid? ParentId { get; set; }

    public string Name { get; set; }
    public GroupEnumeration IsDynamic { get; set; }
    public GroupType Type { get; set; }
    public bool IsSyncToLDAP { get; set; }
    public bool IsLicenseExist { get; set; }
    public bool IsMobileLinkExist { get; set; }
    public ResellerType ResellerType { get; set; }
}
