/*
 * Declares a SignalR hub that adds no members to the base Hub class.
 */
using Microsoft.AspNetCore.SignalR;

namespace Valvarel.RemoteAdministrator.Hubs
{
    public class UpdatesHub : Hub
    {

    }
}
