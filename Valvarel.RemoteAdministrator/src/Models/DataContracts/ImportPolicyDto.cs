/*
 * Carries an imported policy file's name and text, and StringLength validation caps each of them
 * at 2000 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class ImportPolicyDto
    {

        [StringLength(2000, ErrorMessage = "Import Policy FileName must be max 2000 characters.")]

        public string FileName { get; set; }

        [StringLength(2000, ErrorMessage = "Import Policy FileText must be max 2000 characters.")]

        public string FileText { get; set; }
    }
}
