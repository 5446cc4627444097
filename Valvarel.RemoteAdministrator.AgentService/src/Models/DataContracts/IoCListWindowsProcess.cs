/*
 * Wraps one Windows process string as a list entry; the constructor stores the argument in Proc
 * exactly as passed.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class IoCListWindowsProcess
    {
        public IoCListWindowsProcess(string windowsProcess)
        {
            Proc = windowsProcess;
        }
        public string Proc { get; set; }
    }
}
