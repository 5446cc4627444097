/*
 * Wraps one file path string as a list entry; the constructor stores it in FilePath, which stays
 * settable.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class IoCListFilePath
    {
        public IoCListFilePath(string filePath)
        {
            FilePath = filePath;
        }
        public string FilePath { get; set; }
    }
}
