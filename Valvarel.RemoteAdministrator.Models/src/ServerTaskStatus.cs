/*
 * Task states numbered 1–5, with 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public enum ServerTaskStatus
    {
        Undefined = 0,
        Waiting = 1,
        Started = 2,
        Finished = 3,
        Failed = 4,
        Canceled = 5,
    }
}
