/*
 * Carries one URL, limited to 2000 characters under validation, for a custom sandbox connection
 * check.
 */
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class CustomSandboxUrlConnectionCheckDto
    {
        [StringLength(2000, ErrorMessage = "Custom Sandbox Url Connection URL must be max 2000 characters.")]
        public string? Url { get; set; }
    }
}
