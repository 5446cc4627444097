/*
 * Server states; Online and Offline are implicit, so they are 1 and 2.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public enum ServerStatus
    {
        Undefined = 0,
        Online,
        Offline
    }
}
