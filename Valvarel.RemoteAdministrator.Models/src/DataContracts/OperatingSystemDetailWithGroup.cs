/*
 * Bundles a single operating system value with its version string and host name.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class OperatingSystemDetailWithGroup
    {
        public ValvarelOperatingSystem OperatingSystemType { get; set; }
        public string OsVersion { get; set; }
        public string Hostname { get; set; }
    }
}
