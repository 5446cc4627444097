/*
 * Bundles four lists of single-string wrapper entries, for fingerprints, URLs, and Windows and
 * Linux processes, into one policy object.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class PolicySharedBlackAndWhitelistDto
    {
        /// <summary>
        /// Every list is created empty rather than null, so a new instance can be filled with Add
        /// or iterated at once; assigning null through a setter removes that guarantee.
        /// </summary>
        public System.Collections.Generic.List<ListFingerprint> Fingerprints { get; set; } = new System.Collections.Generic.List<ListFingerprint>();
        public System.Collections.Generic.List<ListUrlAddress> Urls { get; set; } = new System.Collections.Generic.List<ListUrlAddress>();
        public System.Collections.Generic.List<ListWindowsProcess> WindowsProcesses { get; set; } = new System.Collections.Generic.List<ListWindowsProcess>();
        public System.Collections.Generic.List<ListLinuxProcess> LinuxProcesses { get; set; } = new System.Collections.Generic.List<ListLinuxProcess>();
    }
}
