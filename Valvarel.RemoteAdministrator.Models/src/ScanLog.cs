/*
 * Record of one scan by an Agent: start and end times, scan type, scanned and infected counts,
 * task name and per-file FileScanLogEntry rows. It is not an ITrackableEntity, and
 * FileScanLogEntries starts as an empty list.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class ScanLog
    {
        public Guid Id { get; set; }

        public Guid AgentId { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public ScanTypeEnum ScanType { get; set; }

        public int ScannedObjectsCount { get; set; }

        public int InfectedObjectsCount { get; set; }

        public string TaskName { get; set; }

        public virtual Agent Agent { get; set; }

        public List<FileScanLogEntry> FileScanLogEntries { get; set; } = new List<FileScanLogEntry>();

        public ScanLog()
        {
        }
    }
}
