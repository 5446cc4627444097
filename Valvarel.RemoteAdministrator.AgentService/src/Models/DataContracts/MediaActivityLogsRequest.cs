/*
 * Records one media activity (device name, serial number, action status and scene id), with
 * CreationTime held as a long rather than a DateTime.
 */
namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    using System;
    using Valvarel.RemoteAdministrator.Models;

    public class MediaActivityLogsRequest
    {
        public string Name { get; set; }
        public string SerialNumber { get; set; }
        public ActionStatus Status { get; set; }
        public long CreationTime { get; set; }
        public Guid SceneId { get; set; }
    }
}
