/*
 * Release channels rising from Alpha 1 to Release 3, with 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum UpdateChannel
{
    Undefined = 0,
    Alpha = 1,
    Beta = 2,
    Release = 3,
}
