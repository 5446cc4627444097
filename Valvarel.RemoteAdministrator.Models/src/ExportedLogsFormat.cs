/*
 * Output formats for exported logs: JSON, LEEF or CEF, with zero unset.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public enum ExportedLogsFormat
    {
        Undefined = 0,
        JSON = 1,
        LEEF = 2,
        CEF = 3
    }
}
