/*
 * Lifecycle states of an agent task; zero is Pending rather than Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum AgentTaskState
{
    Pending = 0,
    Queued = 1,
    Started = 2,
    Completed = 3,
    CancellationRequested = 4,
    Cancelled = 5,
    Failed = 6,
    UnsupportedTask = 7
}
