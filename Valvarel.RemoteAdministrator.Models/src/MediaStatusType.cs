/*
 * Media access levels: Block 1, ReadOnly 2, ReadWrite 3, and 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum MediaStatusType
{
    Undefined = 0,
    Block = 1,
    ReadOnly = 2,
    ReadWrite = 3,
}
