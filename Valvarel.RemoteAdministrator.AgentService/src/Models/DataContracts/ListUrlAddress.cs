/*
 * Holds one URL string for the black and white list; the constructor stores it unchanged in Url.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class ListUrlAddress
    {
        public ListUrlAddress(string url)
        {
            Url = url;
        }
        public string Url { get; set; }
    }
}
