/*
 * Wraps one fingerprint string for the Sha256 list; the value is stored as given, without any
 * length or format check.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class IoCListSha256
    {
        public IoCListSha256(string fingerprint)
        {
            Fingerprint = fingerprint;
        }
        public string Fingerprint { get; set; }
    }
}
