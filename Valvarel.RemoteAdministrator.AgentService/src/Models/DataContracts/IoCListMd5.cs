/*
 * Wraps one fingerprint string for the Md5 list; the constructor stores it unchanged in
 * Fingerprint, with no format check.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class IoCListMd5
    {
        public IoCListMd5(string fingerprint)
        {
            Fingerprint = fingerprint;
        }
        public string Fingerprint { get; set; }
    }
}
