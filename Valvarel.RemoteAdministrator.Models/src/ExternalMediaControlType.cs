/*
 * How external media is matched: by serial number, or by vendor and model.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum ExternalMediaControlType
{
    Undefined =0,
    SerialNumber =1,
    VendorAndModel=2
}
