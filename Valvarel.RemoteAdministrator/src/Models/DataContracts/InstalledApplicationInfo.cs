/*
 * Holds an installed application's name, publisher and version, each limited to 2000 characters
 * when validation runs.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class InstalledApplicationInfo
    {
        /// <summary>
        /// Null passes StringLength, so all three fields may be left empty.
        /// </summary>
        [StringLength(2000, ErrorMessage = "Installed Application Name must be max 2000 characters.")]
        public string Name { get; set; }

        [StringLength(2000, ErrorMessage = "Installed Application Publisher must be max 2000 characters.")]
        public string Publisher { get; set; }

        [StringLength(2000, ErrorMessage = "Installed Application Version must be max 2000 characters.")]
        public string Version { get; set; }
    }
}
