/*
 * Wraps one Windows process string for the black and white list; the constructor copies the
 * argument into Proc unchanged.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class ListWindowsProcess
    {
        public ListWindowsProcess(string windowsProcess)
        {
            Proc = windowsProcess;
        }
        public string Proc { get; set; }
    }
}
