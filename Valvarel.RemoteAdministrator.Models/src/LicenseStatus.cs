/*
 * License states numbered 1–6 in explicit order, with 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum LicenseStatus
{
    Undefined = 0,
    Trial = 1,
    Approved = 2,
    Expired = 3,
    Canceled = 4,
    WaitingRenewal = 5,
    Blacklisted = 6
}
