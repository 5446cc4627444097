/*
 * Sends terminateSession to each connection the session hub tracks for a user, then drops the
 * user's entry; with no entry, it only writes a line to the console.
 */
using System;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Hubs;
using Microsoft.AspNetCore.SignalR;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public static class SessionHelper
    {
        public static async Task TerminateUserSessionsAsync(Guid userId, IHubContext<SessionManagementHub> hubContext)
        {
            if (SessionManagementHub.UserSessions.TryGetValue(userId, out var sessions))
            {
                foreach (var session in sessions)
                {
                    await hubContext.Clients.Client(session.ConnectionId).SendAsync("terminateSession");
                }
                // The entry is removed only after every send completes; a send that throws leaves
                // it in place.
                SessionManagementHub.UserSessions.TryRemove(userId, out _);
            }
            else
            {
                Console.WriteLine($"No active sessions found for user {userId}.");
            }  
        }
    }
}
