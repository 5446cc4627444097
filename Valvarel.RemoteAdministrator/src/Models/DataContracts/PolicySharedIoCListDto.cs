/*
 * Groups indicator-of-compromise entries into six lists, each of a one-string wrapper: MD5 and
 * SHA-256 fingerprints, URLs, file paths, and Windows and Linux process names. Every list is
 * created empty along with the DTO, so a caller may add to any of them at once. A wrapper can only
 * be built by passing its string, since none has a parameterless constructor.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    using System.Collections.Generic;

    /// <summary>
    /// The MD5 and SHA-256 wrappers share the Fingerprint property name, so only the list each one
    /// sits in tells the two hash kinds apart.
    /// </summary>
    public class IoCListMd5
    {
        public IoCListMd5(string fingerprint)
        {
            this.Fingerprint = fingerprint;
        }

        public string Fingerprint { get; set; }
    }

    public class IoCListSha256
    {
        public IoCListSha256(string fingerprint)
        {
            this.Fingerprint = fingerprint;
        }

        public string Fingerprint { get; set; }
    }

    public class IoCListUrl
    {
        public IoCListUrl(string url)
        {
            this.Url = url;
        }

        public string Url { get; set; }
    }

    public class IoCListFilePath
    {
        public IoCListFilePath(string filePath)
        {
            this.FilePath = filePath;
        }

        public string FilePath { get; set; }
    }

    public class IoCListWindowsProcess
    {
        public IoCListWindowsProcess(string windowsProcess)
        {
            this.Proc = windowsProcess;
        }

        public string Proc { get; set; }
    }

    public class IoCListLinuxProcess
    {
        public IoCListLinuxProcess(string linuxProcess)
        {
            this.Proc = linuxProcess;
        }

        public string Proc { get; set; }
    }


    /// <summary>
    /// Urls, WindowsProcesses and LinuxProcesses reuse names from the black and white list DTO but
    /// hold the IoC wrapper types.
    /// </summary>
    public class PolicySharedIoCListDto
    {
        public List<IoCListMd5> Md5 { get; set; } = new List<IoCListMd5>();

        public List<IoCListSha256> Sha256 { get; set; } = new List<IoCListSha256>();

        public List<IoCListUrl> Urls { get; set; } = new List<IoCListUrl>();

        public List<IoCListFilePath> FilePaths { get; set; } = new List<IoCListFilePath>();

        public List<IoCListWindowsProcess> WindowsProcesses { get; set; } = new List<IoCListWindowsProcess>();

        public List<IoCListLinuxProcess> LinuxProcesses { get; set; } = new List<IoCListLinuxProcess>();
    }
}
