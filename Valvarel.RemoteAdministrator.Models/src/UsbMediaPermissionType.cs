/*
 * Access levels: ReadOnly 1, ReadWrite 2, and 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum UsbMediaPermissionType
{
    Undefined = 0,
    ReadOnly = 1,
    ReadWrite = 2,
}
