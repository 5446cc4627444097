/*
 * Flags enum where English is 1 and Turkish 2, so the value 3 means both.
 */
namespace Valvarel.RemoteAdministrator.Models;

[Flags]
public enum Language
{
    Undefined = 0,
    English = 1,
    Turkish = 2,
}
