/*
 * Groups exception logs under a license key; the list starts empty rather than null.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class ExceptionLogViaLicenseKey
{
    public ExceptionLogViaLicenseKey()
    {
        ExceptionLogs = new List<ExceptionLog>();
    }

    public string LicenseKey { get; set; }
    public List<ExceptionLog> ExceptionLogs { get; set; }
}
