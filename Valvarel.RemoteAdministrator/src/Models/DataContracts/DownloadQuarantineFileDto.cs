/*
 * Identifies a quarantined item by agent id, device name and unique id, all held as strings.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class DownloadQuarantineFileDto
    {
        public string AgentId { get; set; }

        public  string  DeviceName { get; set; }
        
        public string UniqueId { get; set; }
    }
}
