/*
 * Scheduled task states numbered 1–5, with 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public enum ScheduledTaskStatus
    {
        Undefined = 0,
        Active = 1,
        Passive = 2,
        Expired= 3,
        WaitingStart = 4,
        NoAssign = 5,
    }
}
