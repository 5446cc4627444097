/*
 * Holds log settings: a save switch, a file path limited to 2000 characters by data annotations,
 * and a day count.
 */
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models
{
    public class LogInformation
    {
        public LogInformation()
        {
        }

        public bool SaveLog { get; set; }

        [StringLength(2000, ErrorMessage = "Log Information FilePath must be max 2000 characters.")]
        public string FilePath { get; set; }

        public int DayCount { get; set; }
    }
}
