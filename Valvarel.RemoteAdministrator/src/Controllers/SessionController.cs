using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Hubs;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.SignalR;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Controllers
{
    [Authorize]
    [ApiController]
    [Route("api/sessions")]
    [EnableRateLimiting("default")]
    public class SessionController : ControllerBase
    {
        private readonly IHubContext<SessionManagementHub> _hubContext;
        public SessionController(IHubContext<SessionManagementHub> hubContext)
        {
            _hubContext = hubContext;
        }

        [Authorize]
        [HttpGet("activeSessions/{userId}")]
        public IActionResult GetActiveSessions(Guid userId)
        {
            if(!SessionManagementHub.UserSessions.TryGetValue(userId, out var sessions))
                return Ok(new ApiResponse<string>(EncryptionHelper.EncryptResponse(new
                {
                    UserId = userId,
                    Sessions = new List<SessionInfo>()
                })));

            return Ok(new ApiResponse<string>(EncryptionHelper.EncryptResponse(new
            {
                UserId = userId,
                Sessions = sessions
            })));

        }

        [Authorize]
        [HttpPost("terminateSession")]
        public async Task<IActionResult> TerminateSpecificSession([FromBody] TerminateSessionRequest request)
        {
            if (!SessionManagementHub.UserSessions.TryGetValue(request.UserId, out var sessions))
                return NotFound("No active sessions found for this user.");

            var session = sessions.FirstOrDefault(s => s.ConnectionId == request.ConnectionId);
            if (session == null)
                return NotFound("Specified session not found.");

            await _hubContext.Clients.Client(session.ConnectionId).SendAsync("terminateSession");

            sessions.Remove(session);

            if (sessions.Count == 0)
                SessionManagementHub.UserSessions.TryRemove(request.UserId, out _);

            return Ok(new ApiResponse<string>("Session terminated successfully."));
        }

        [Authorize]
        [HttpPost("terminateAllSessions")]
        public async Task<IActionResult> TerminateAllSessions([FromBody] TerminateAllSessionsRequest request)
        {
            if(!SessionManagementHub.UserSessions.TryGetValue(request.UserId, out var sessions))
                return NotFound("No active sessions found for this user.");

            foreach (var session in sessions)
            {
                await _hubContext.Clients.Client(session.ConnectionId).SendAsync("terminateSession");
            }

            SessionManagementHub.UserSessions.TryRemove(request.UserId, out _);

            return Ok(new ApiResponse<string>("All sessions terminated successfully."));
        }
    }
}
