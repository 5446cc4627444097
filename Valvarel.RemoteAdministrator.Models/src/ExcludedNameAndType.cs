/*
 * Carries an exclusion's id, name and type; validation rejects a name or type longer than 2000
 * characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models;

public class ExcludedNameAndType
{
    public Guid Id { get; set; }
    [StringLength(2000, ErrorMessage = "ExcludeName must be max 2000 characters.")]
    public string ExcludeName { get; set; }
    [StringLength(2000, ErrorMessage = "ExcludeType must be max 2000 characters.")]
    public string ExcludeType { get; set; }
}
