/*
 * Holds LDAP user settings: the distinguished name, the mail attribute, the search filter, whether
 * found users may log in or register devices, an optional server id and two PageId values.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class LdapUserDto
{
    [StringLength(maximumLength: 2000, ErrorMessage = "DistinguishedName must be max 2000 characters.")]
    public string DistinguishedName { get; set; }
    
    /// <summary>
    /// Only the 254-character maximum is enforced, because this attribute sets no minimum length.
    /// </summary>
    [StringLength(maximumLength: 254, ErrorMessage = "MailAttribute must be between 5 and 254 characters.")]
    public string MailAttribute { get; set; }
    public bool IsLoginEnable { get; set; }
    public bool IsRegisterDeviceEnable { get; set; }

    [StringLength(maximumLength: 2000, ErrorMessage = "Filter must be max 2000 characters.")]
    public string Filter { get; set; }

    public Guid? ValvarelServerId { get; set; }
    public PageId SumOfPageId { get; set; }
    public PageId WritePermissionId { get; set; }
}
