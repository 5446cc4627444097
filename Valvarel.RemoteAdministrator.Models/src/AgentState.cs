/*
 * Agent states; the members after RemovePlanned take the implicit values 5 through 8 in the order
 * declared.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum AgentState
{
    Undefined = 0,
    Running = 1,
    Suspended = 2,
    UpdateNeeded = 3,
    RemovePlanned = 4,
    /// <summary>
    /// This member gets the implicit value 5, so adding a member above it renumbers it and every
    /// member below it.
    /// </summary>
    PreventFromAgent,
    Redis,
    IOAControlled,
    Offline
}
