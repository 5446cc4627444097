/*
 * Carries a file path, its hash, a serial number and a task id.
 */
namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class FileIntegrityRequest
    {
        public string FilePath { get; set; }

        public string FileHash { get; set; }

        public string SerialNumber { get; set; }

        public long TaskId { get; set; }
    }
}
