/*
 * One log entry holding an application's upload and download amounts on a device, stamped with its
 * creation time.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class InternetActivityLogDto
    {
        public Guid Id { get; set; }
        public Guid DeviceId { get; set; }
        public DateTime CreationTime { get; set; }
        public string AppName { get; set; }
        public double Upload { get; set; }
        public double Download { get; set; }
    }
}
