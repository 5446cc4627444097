/*
 * Holds the outcome of an update check: whether the agent was found, installers split into
 * updateable and unavailable, and exception messages. All three lists start empty.
 */
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class UpdateCheckList
    {
        public bool IsAgentFound { get; set; }
        public List<InstallerDto> UpdateableInstallers { get; set; } = new List<InstallerDto>();
        public List<InstallerDto> NotAvailableInstallers { get; set; } = new List<InstallerDto>();
        public List<string> Exceptions { get; set; } = new List<string>();
    }
}
