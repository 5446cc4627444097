/*
 * Holds one fingerprint string for the shared black and white list; the constructor stores it in
 * Fingerprint without validation.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class ListFingerprint
    {
        public ListFingerprint(string fingerprint)
        {
            Fingerprint = fingerprint;
        }
        public string Fingerprint { get; set; }
    }
}
