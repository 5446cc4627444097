/*
 * Cloud scan scope, either Suspicious or All, with Undefined at zero.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public enum CloudScanType
    {
        Undefined = 0,
        Suspicious = 1,
        All = 2
    }
}
