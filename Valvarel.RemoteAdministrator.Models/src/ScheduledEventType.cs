/*
 * Event kinds: StartApp 1, UpdateApp 2, and 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum ScheduledEventType
{
    Undefined = 0,
    StartApp = 1,
    UpdateApp = 2
}
