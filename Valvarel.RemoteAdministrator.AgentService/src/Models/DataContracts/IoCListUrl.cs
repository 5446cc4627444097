/*
 * Holds one URL string as a list entry, stored unchanged in Url by the constructor.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class IoCListUrl
    {
        public IoCListUrl(string url)
        {
            Url = url;
        }
        public string Url { get; set; }
    }
}
