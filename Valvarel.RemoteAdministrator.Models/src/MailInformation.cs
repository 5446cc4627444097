/*
 * Holds mail server settings. StringLength limits each of the three string fields to 2000
 * characters, while Ssl and Port carry no validation.
 */
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models
{
    public class MailInformation
    {
        public MailInformation()
        {
        }

        [StringLength(2000, ErrorMessage = "Mail Information MailServer must be max 2000 characters.")]
        public string MailServer { get; set; }

        [StringLength(2000, ErrorMessage = "Mail Information MailAddress must be max 2000 characters.")]
        public string MailAddress { get; set; }

        /// <summary>
        /// The limit applies only when something runs data-annotation validation on this object.
        /// </summary>
        [StringLength(2000, ErrorMessage = "Mail Information MailPassword must be max 2000 characters.")]
        public string MailPassword { get; set; }

        public bool Ssl { get; set; }

        /// <summary>
        /// No range check is declared, so 0 or a negative port passes validation.
        /// </summary>
        public int Port { get; set; }
    }
}
