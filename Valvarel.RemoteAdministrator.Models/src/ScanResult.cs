/*
 * Scan outcomes 1–4 (Clean, Infected, Suspicious, Error), with 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public enum ScanResult
    {
        Undefined = 0,
        Clean = 1,
        Infected = 2,
        Suspicious = 3,
        Error = 4,
    }
}
