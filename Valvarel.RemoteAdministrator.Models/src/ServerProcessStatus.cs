/*
 * Process states; Stopped is implicit and follows Failed, so it is 4.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum ServerProcessStatus
{
    Undefined = 0,
    Started = 1,
    Completed = 2,
    Failed = 3,
    Stopped,
}
