/*
 * Holds mail recipient and message settings checked by data annotations. MailTo and MailSubject
 * allow 2000 characters; MailContent allows 50000.
 */
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models
{
    public class ReceiverInformation
    {
        public ReceiverInformation()
        {

        }

        [StringLength(2000, ErrorMessage = "Receiver Information MailTo must be max 2000 characters.")]
        public string MailTo { get; set; }

        /// <summary>
        /// The CC and BCC lists carry no validation and start null, unlike the single-string
        /// fields.
        /// </summary>
        public List<string> CcList { get; set; }

        public List<string> BccList { get; set; }

        [StringLength(2000, ErrorMessage = "Receiver Information MailSubject must be max 2000 characters.")]
        public string MailSubject { get; set; }

        [StringLength(50000, ErrorMessage = "Receiver Information MailContent must be max 50000 characters.")]
        public string MailContent { get; set; }
    }
}
