/*
 * Reports upload and download totals for one application at a given creation time.
 */
namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    using System;

    public class InternetActivityLogsRequest
    {
        public string AppName { get; set; }
        public long Upload { get; set; }
        public long Download { get; set; }
        public DateTime CreationTime { get; set; }
    }
}
