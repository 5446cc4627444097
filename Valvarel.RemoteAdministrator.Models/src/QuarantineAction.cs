/*
 * Quarantine actions: Restore 1, Delete 2, AddToWhiteList 3, and 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum QuarantineAction
{
    Undefined = 0,
    Restore = 1,
    Delete = 2,
    AddToWhiteList = 3,        
}
