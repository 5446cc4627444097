/*
 * Carries a named text file for import into a black or white list, paired with an
 * AuthorizationPeriod.
 */
using Valvarel.RemoteAdministrator.Models;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class ImportTextBlackWhiteListDto
    {

        [StringLength(2000, ErrorMessage = "Import Text FileName must be max 2000 characters.")]

        public string FileName { get; set; }

        [StringLength(2000, ErrorMessage = "Import Text FileText must be max 2000 characters.")]

        public string FileText { get; set; }

        /// <summary>
        /// This enum is not nullable, so when the value is omitted it keeps the enum's zero value.
        /// </summary>
        public AuthorizationPeriod AuthPeriod { get; set; }
    }
}
