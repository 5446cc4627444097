namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// The 2000-character limit is the only validation. Null and empty values pass.
    /// </summary>
    public class RemoteAdministratorConnectionCheckDto
    {
        /// <summary>
        /// Gets or sets the url string for Remote Admin.
        /// </summary>
        [StringLength(2000, ErrorMessage = "Remote Administrator Connection Url must be max 2000 characters.")]
        public string Url { get; set; }
    }
}
