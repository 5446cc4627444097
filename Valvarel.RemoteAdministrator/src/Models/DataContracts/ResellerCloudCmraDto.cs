/*
 * Holds reseller account input, and DataAnnotations validators check the length limits on its text
 * fields.
 */
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class ResellerCloudCmraDto
{
    public Guid Id { get; set; }

    [StringLength(254, ErrorMessage = "Email must be between 5 and 254 characters.")]
    public string Email { get; set; }
    [StringLength(2000, ErrorMessage = "Name must be max 2000 characters.")]
    public string Name { get; set; }
    [StringLength(2000, ErrorMessage = "CompanyName must be max 2000 characters.")]
    public string CompanyName { get; set; }
    public ResellerType ResellerType { get; set; }
    [StringLength(10240, ErrorMessage = "Password must be max 10240 characters.")]
    public string Password { get; set; }
    /// <summary>
    /// Nullable, so a reseller may have no parent reseller.
    /// </summary>
    public Guid? ParentResellerId { get; set; }
}
