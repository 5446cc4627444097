/*
 * Holds shared black and white lists as four lists of one-string wrappers: file fingerprints,
 * URLs, Windows process names and Linux process names. Each list starts empty, so callers can add
 * to it without a null check. Each wrapper has only a one-argument constructor, so it cannot be
 * built without its value. The Windows and Linux wrappers both name their value Proc.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    using System.Collections.Generic;

    public class ListFingerprint
    {
        public ListFingerprint(string fingerprint)
        {
            this.Fingerprint = fingerprint;
        }

        public string Fingerprint { get; set; }
    }

    public class ListUrlAddress
    {
        public ListUrlAddress(string url)
        {
            this.Url = url;
        }

        public string Url { get; set; }
    }

    public class ListWindowsProcess
    {
        public ListWindowsProcess(string windowsProcess)
        {
            this.Proc = windowsProcess;
        }

        public string Proc { get; set; }
    }

    public class ListLinuxProcess
    {
        public ListLinuxProcess(string linuxProcess)
        {
            this.Proc = linuxProcess;
        }

        public string Proc { get; set; }
    }

    public class PolicySharedBlackAndWhitelistDto
    {
        public List<ListFingerprint> Fingerprints { get; set; } = new List<ListFingerprint>();

        public List<ListUrlAddress> Urls { get; set; } = new List<ListUrlAddress>();

        public List<ListWindowsProcess> WindowsProcesses { get; set; } = new List<ListWindowsProcess>();

        public List<ListLinuxProcess> LinuxProcesses { get; set; } = new List<ListLinuxProcess>();
    }
}
