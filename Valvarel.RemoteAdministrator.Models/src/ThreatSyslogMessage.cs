/*
 * The fields of one threat event for a syslog message: severity, device name and IP, threat name,
 * type and location, fingerprint and file size, scan type, engine and database versions, device
 * and detection times, action taken, event id, category and remote version.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models
{
    public class ThreatSyslogMessage
    {
        public int Severity { get; set; }

        public DateTime DevTime { get; set; }

        public string DeviceName { get; set; }
        public string ThreatName { get; set; }
        public string Fingerprint { get; set; }
        public long FileSize { get; set; }
        public string ScanType { get; set; }
        public string EngineVersion { get; set; }
        public string DatabaseVersion { get; set; }
        public string ThreatType { get; set; }
        public string ThreatLocation { get; set; }

        public DateTime DetectedTime { get; set; }

        public string DeviceIP { get; set; }
        public string ActionTaken { get; set; }
        public string EventId { get; set; }
        public string Cat { get; set; }
        public string RemoteVersion { get; set; }
    }
}
