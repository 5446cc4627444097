/*
 * Transfer shape for one IoC log entry, holding its device, file or URL, process, location and
 * scan action.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class IoCLogDto
    {
        /// <summary>
        /// The type is nullable, yet the initializer gives it Guid.Empty, so a new instance holds a
        /// value rather than null until it is assigned.
        /// </summary>
        public Guid? Id { get; set; } = Guid.Empty;
        public Guid? AgentId { get; set; }
        public Guid? UniqueId { get; set; }
        public DateTime CreationTime { get; set; }
        public string DeviceName { get; set; }
        public IoCType IoCType { get; set; }
        public string Fingerprint { get; set; }
        public long Size { get; set; }
        public string Url { get; set; }
        public string FilePath { get; set; }
        public string Process { get; set; }
        public string Location { get; set; }
        public ScanAction Action { get; set; }
    }
}
