/*
 * Holds one Linux process string as a list entry; the constructor copies the argument into Proc
 * unchanged.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class IoCListLinuxProcess
    {
        public IoCListLinuxProcess(string linuxProcess)
        {
            Proc = linuxProcess;
        }
        public string Proc { get; set; }
    }
}
