/*
 * Request for building an installer; Id and Host are limited to 2000 characters by data
 * annotations, which only take effect where validation runs.
 */
using Valvarel.RemoteAdministrator.Models;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class CreateInstallerDto
    {
        [StringLength(2000, ErrorMessage = "Create Installer Id must be max 2000 characters.")]
        public string? Id { get; set; }

        [StringLength(2000, ErrorMessage = "Create Installer Host must be max 2000 characters.")]
        public string? Host { get; set; }

        /// <summary>
        /// The null! initializer only quiets the compiler; the list stays null until it is set.
        /// </summary>
        public List<int> Platforms { get; set; } = null!;
        public AgentType Edition { get; set; }
        public Language Language { get; set; }
        public Guid GroupId { get; set; }
        public bool IsTryAgain { get; set; }
    }
}
