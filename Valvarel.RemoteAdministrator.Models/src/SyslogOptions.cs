/*
 * Settings for sending a syslog message: local host, app, process id, message type and text,
 * target server host and port, syslog version, network protocol and a CA certificate path.
 */
namespace Valvarel.RemoteAdministrator.Models {
    public class SyslogOptions {

        public string LocalHostName { get; set; }
        public string AppName { get; set; }
        public string ProcId { get; set; }
        public string MsgType { get; set; }
        public string Message { get; set; }
        public string SyslogServerHostname { get; set; }
        public int SyslogServerPort { get; set; }
        public string SyslogVersion { get; set; }
        public string NetworkProtocol { get; set; }
        public string CACertPath { get; set; }
    }
}
