/*
 * Scan actions; the last two are implicit, so DenyByUrlFilter is 8 and AllowedByUrlFilter is 9.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum ScanAction
{
    Undefined = 0,
    Quarantine = 1,
    Delete = 2,
    Restore = 3,
    AddWhiteList = 4,
    NoAction = 5,
    Block = 6,
    Clean = 7,
    DenyByUrlFilter,
    AllowedByUrlFilter
}
