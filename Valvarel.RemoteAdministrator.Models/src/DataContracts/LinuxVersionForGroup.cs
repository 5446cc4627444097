/*
 * Carries a single Linux version string, which is null until set.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class LinuxVersionForGroup
    {
        public string LinuxVersion { get; set; }
    }
}
