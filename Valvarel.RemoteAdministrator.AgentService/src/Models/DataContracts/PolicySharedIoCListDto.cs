/*
 * Gathers six lists of single-string entries into one shared policy object: two kinds of hash,
 * URLs, file paths, and Windows and Linux processes.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class PolicySharedIoCListDto
    {
        /// <summary>
        /// Each list starts empty, so a fresh instance iterates as zero entries and accepts Add
        /// without a null check; nothing here checks that a fingerprint fits its list's hash kind.
        /// </summary>
        public System.Collections.Generic.List<IoCListMd5> Md5 { get; set; } = new System.Collections.Generic.List<IoCListMd5>();
        public System.Collections.Generic.List<IoCListSha256> Sha256 { get; set; } = new System.Collections.Generic.List<IoCListSha256>();
        public System.Collections.Generic.List<IoCListUrl> Urls { get; set; } = new System.Collections.Generic.List<IoCListUrl>();
        public System.Collections.Generic.List<IoCListFilePath> FilePaths { get; set; } = new System.Collections.Generic.List<IoCListFilePath>();
        public System.Collections.Generic.List<IoCListWindowsProcess> WindowsProcesses { get; set; } = new System.Collections.Generic.List<IoCListWindowsProcess>();
        public System.Collections.Generic.List<IoCListLinuxProcess> LinuxProcesses { get; set; } = new System.Collections.Generic.List<IoCListLinuxProcess>();
    }
}
