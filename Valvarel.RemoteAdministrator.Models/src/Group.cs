/*
 * Defines a group in a tree through ParentId, Parent and Children, with ordered policy
 * assignments, devices and optional expression, license, user and server links. IpFrom and IpTo
 * hold an IPv4 range as numbers, and the two NotMapped properties convert between those numbers
 * and dotted strings.
 */
using Valvarel.RemoteAdministrator.Extensions;
using System.ComponentModel.DataAnnotations.Schema;

namespace Valvarel.RemoteAdministrator.Models;

public class Group : ITrackableEntity
{
    public Guid Id { get; set; }
    #region Common Fields

    public DateTime CreationTime { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime ModificationTime { get; set; }
    public Guid? ModifedByUserId { get; set; }

    #endregion

    #nullable enable

    #region Entity Relations

    public Guid? ParentId { get; set; }
    public Group? Parent { get; set; }
    /// <summary>
    /// Collections start empty, so a new instance can take children, policies or devices without
    /// null checks.
    /// </summary>
    public ICollection<Group> Children { get; set; } = new List<Group>();
    public int Ordinal { get; set; }

    public ICollection<GroupPolicy> GroupPolicies { get; set; } = new List<GroupPolicy>();

    #endregion

    #region Entity Fields

    public string Name { get; set; }
    public string Description { get; set; } = string.Empty;
    public Guid? ExpressionId { get; set; }
    public Expression? Expression { get; set; }

    /// <summary>
    /// When set through IpFromIpAddress it holds a UInt32, so 0 to 4294967295.
    /// </summary>
    public long? IpFrom { get; set; }

    public long? IpTo { get; set; }
    public string Subnet { get; set; } = string.Empty;

    public Guid? ValvarelServerId { get; set; }
    public ValvarelServer? ValvarelServer { get; set; }

    public string DistinguishedName { get; set; } = string.Empty;
    public GroupType Type { get; set; }
    public string Parameters { get; set; } = string.Empty;

    public bool IsAssignedLDAPUser { get; set; }
    public bool IsSyncToLDAP { get; set; }

    public Guid? LicenseId { get; set; }
    public virtual License? License { get; set; }

    public Guid? UserId { get; set; }
    public virtual User? User { get; set; }

    /// <summary>
    /// The Undefined default means no value of the enum is assumed chosen.
    /// </summary>
    public ResellerType ResellerType { get; set; } = ResellerType.Undefined;

    /// <summary>
    /// This is for Distrubuting License Availabiity (ComponentManager) and System Components Policy (SystemComponentsPolicy)
    /// </summary>
    public SystemComponentsType SystemComponentsType { get; set; } = SystemComponentsType.Undefined;

    public RiskLevel RiskLevel { get; set; }

    public virtual ICollection<Device> Devices { get; set; } = new List<Device>();

    #endregion

    #region Calculated Properties

    /// <summary>
    /// NotMapped keeps this out of the database schema; only IpFrom is stored.
    /// </summary>
    [NotMapped]
    public string IpFromIpAddress
    {
        // A null IpFrom reads as 0; the number is passed to IPAddress(long) and the result is
        // turned to text by ReverseIp.
        get => new System.Net.IPAddress(IpFrom.GetValueOrDefault()).ReverseIp();

        set => IpFrom = BitConverter.ToUInt32(System.Net.IPAddress.Parse(value).GetAddressBytes().Reverse().ToArray());
    }

    [NotMapped]
    public string IpToIpAddress
    {
        // Same conversion as IpFromIpAddress, for the upper end of the range.
        get => new System.Net.IPAddress(IpTo.GetValueOrDefault()).ReverseIp();

        set => IpTo = BitConverter.ToUInt32(System.Net.IPAddress.Parse(value).GetAddressBytes().Reverse().ToArray());
    }

    #endregion
}
