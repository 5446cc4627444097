/*
 * Notification origin: Client 1, Remote 2, and 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum NotificationTagType
{
    Undefined = 0,
    Client = 1,
    Remote = 2,
}
