/*
 * Wraps one Linux process string for the black and white list, stored as given in Proc.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class ListLinuxProcess
    {
        public ListLinuxProcess(string linuxProcess)
        {
            Proc = linuxProcess;
        }
        public string Proc { get; set; }
    }
}
