/*
 * How an entry was added; there is no Undefined member, so an unset value reads as Scan (0).
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum WhiteListAddingType
{
    Scan=0,
    RealTimeScan=1,
    Manuel= 2,
}
