/*
 * Interim data gathered about a device: a process handle, its architecture and system paths,
 * exception text, a related ServerTask and a failure flag.
 */
using Valvarel.RemoteAdministrator.Models.DataContracts;
using System.Diagnostics;

namespace Valvarel.RemoteAdministrator.Models {
    public class TemporaryDeviceInfo {
        public Process TempProcess { get; set; }
        public DeviceArchitecture Architecture { get; set; }
        public string SystemDrive { get; set; }
        public string SystemDirectory { get; set; }
        public string WindowsDirectory { get; set; }
        public string Exception { get; set; }
        public ServerTask ServerTaskTemp { get; set; }
        public bool IsFailed { get; set; }
    }
}
