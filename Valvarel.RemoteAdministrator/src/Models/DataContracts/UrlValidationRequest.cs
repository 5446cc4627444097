/*
 * Holds one URL to validate, limited to 2000 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class UrlValidationRequest
    {
        
        /// <summary>
        /// A null Url passes this length check.
        /// </summary>
        [StringLength(2000, ErrorMessage = "Url Validation must be max 2000 characters.")]
        public string Url { get; set; }
    }
}
