/*
 * Tracks live SignalR connections per user so the server can push a "TerminateSession" message to
 * a user's clients and enforce single-session logins. Each client calls onUserLogin after
 * connecting. It checks the refresh_id cookie against UserTokens and Users, evicts older
 * connections where required, and records the current connection with its refresh token, parsed
 * browser string, IP and time. CheckAndUpdateSession later rebinds that entry to the cookie's
 * current token. NotifySessionTermination broadcasts termination to every recorded connection of a
 * user, and disconnects remove entries. All state lives in the static UserSessions map, so every
 * connection handled by this process shares it.
 */
using Valvarel.RemoteAdministrator.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Hubs
{
    public class SessionManagementHub : Hub
    {
        private readonly ValvarelDbContext _context;
        /// <summary>
        /// Static because a hub instance does not outlive one invocation; the map must persist
        /// across calls. AddConnection and RemoveConnection lock on the list itself while mutating
        /// it, and RemoveConnection deletes a key once its list empties.
        /// </summary>
        public static ConcurrentDictionary<Guid, List<SessionInfo>> UserSessions = new();

        public SessionManagementHub(ValvarelDbContext context)
        {
            _context = context;
        }


        public override async Task OnDisconnectedAsync(Exception exception)
        {
            // Does nothing if this connection was never recorded, for example when onUserLogin
            // rejected it.
            RemoveConnectionByConnectionId(Context.ConnectionId);
            await base.OnDisconnectedAsync(exception);
        }

        [Authorize]
        public async Task NotifySessionTermination(string userId)
        {
            // Both a non-Guid id and a user with no entry end here with only a console message; no
            // client is notified.
            if (Guid.TryParse(userId, out Guid userGuid) && UserSessions.TryGetValue(userGuid, out var sessions))
            {
                foreach (var session in sessions)
                {
                    await Clients.Client(session.ConnectionId).SendAsync("TerminateSession");
                }
            }
            else
            {
                Console.WriteLine("User not found or has no active sessions.");
            }
        }

        /// <summary>
        /// Any failed step (missing or non-Guid cookie, unknown or IsUsed token, missing user)
        /// sends "terminateSession" to the caller only and records nothing.
        /// </summary>
        public async Task onUserLogin()
        {
            var refreshId = Context.GetHttpContext()?.Request.Cookies["refresh_id"];
            if (string.IsNullOrEmpty(refreshId) || !Guid.TryParse(refreshId, out Guid refreshToken))
            {
                await Clients.Caller.SendAsync("terminateSession");
                return;
            }
            var currentRefreshToken = await _context.UserTokens.FirstOrDefaultAsync(x => x.Id == refreshToken);
            if (currentRefreshToken == null || currentRefreshToken.IsUsed)
            {
                await Clients.Caller.SendAsync("terminateSession");
                return;
            }
            var user = await _context.Users.FirstOrDefaultAsync(x => x.Id == currentRefreshToken.UserId);
            if (user == null)
            {
                await Clients.Caller.SendAsync("terminateSession");
                return;
            }
            if (user.IsSingleSession && UserSessions.TryGetValue(user.Id, out var sessions))
            {
                // Iterates a copy because RemoveConnection removes from this same list, and
                // changing a List during enumeration throws. Example: connections A (token T1) and
                // B (T2), login on C with T2: A is terminated and removed, B survives here and is
                // replaced at the next step.
                foreach (var session in sessions.ToList())
                {
                    if (session.RefreshToken != refreshToken)
                    {
                        await Clients.Client(session.ConnectionId).SendAsync("TerminateSession");
                        RemoveConnection(session.ConnectionId);
                    }
                }
            }

            // Removes the first recorded entry, across all users, that holds this refresh token,
            // so a reconnect with the same cookie replaces the old entry instead of duplicating
            // it.
            RemoveOldConnection(refreshToken);

            var userAgent = Context.GetHttpContext()?.Request.Headers["User-Agent"].ToString();
            var ipAddress = Context.GetHttpContext()?.Connection.RemoteIpAddress?.ToString();
            AddConnection(user.Id, Context.ConnectionId, refreshToken, userAgent: ParseUserAgentManually(userAgent), ipAddress: ipAddress);
        }

        /// <summary>
        /// Unlike onUserLogin, this accepts a token whose IsUsed flag is set, and it only updates
        /// an existing entry for this connection; it never adds one.
        /// </summary>
        public async Task CheckAndUpdateSession()
        {
            var refreshId = Context.GetHttpContext()?.Request.Cookies["refresh_id"];
            if (string.IsNullOrEmpty(refreshId) || !Guid.TryParse(refreshId, out Guid refreshToken))
            {
                await Clients.Caller.SendAsync("terminateSession");
                return;
            }
            var currentRefreshToken = await _context.UserTokens.FirstOrDefaultAsync(x => x.Id == refreshToken);
            if (currentRefreshToken == null)
            {
                await Clients.Caller.SendAsync("terminateSession");
                return;
            }
            var user = await _context.Users.FirstOrDefaultAsync(x => x.Id == currentRefreshToken.UserId);
            if (user == null)
            {
                await Clients.Caller.SendAsync("terminateSession");
                return;
            }
            if (UserSessions.TryGetValue(user.Id, out var sessions))
            {
                var session = sessions.FirstOrDefault(s => s.ConnectionId == Context.ConnectionId);
                if (session != null)
                {
                    // Keeps the stored token in step with the cookie so later single-session
                    // checks and RemoveOldConnection match the new value.
                    session.RefreshToken = refreshToken;
                    session.ConnectionTime = DateTime.Now;
                }
            }
        }

        private void AddConnection(Guid userId, string connectionId, Guid refreshToken, string userAgent = null, string ipAddress = null)
        {
            // Creates the user's list on their first connection.
            var sessions = UserSessions.GetOrAdd(userId, _ => new List<SessionInfo>());
            var session = new SessionInfo
            {
                ConnectionId = connectionId,
                RefreshToken = refreshToken,
                UserAgent = userAgent ?? "Unknown",
                IpAddress = ipAddress ?? "Unknown",
                ConnectionTime = DateTime.UtcNow
            };

            lock (sessions) sessions.Add(session);
        }

        private void RemoveConnection(string connectionId)
        {
            // Linear scan over every user; when nothing matches, the default pair's Key is
            // Guid.Empty, which the next check relies on.
            var userId = UserSessions.FirstOrDefault(u => u.Value.Any(s => s.ConnectionId == connectionId)).Key;
            if (userId == Guid.Empty)
            {
                return;
            }
            if (UserSessions.TryGetValue(userId, out var sessions))
            {
                lock (sessions)
                {
                    var session = sessions.FirstOrDefault(s => s.ConnectionId == connectionId);
                    if (session != null)
                    {
                        sessions.Remove(session);
                        // Dropping the empty key makes TryGetValue in NotifySessionTermination and
                        // onUserLogin report no sessions.
                        if (sessions.Count == 0)
                        {
                            UserSessions.TryRemove(userId, out _);
                        }
                    }
                }
            }
        }

        private void RemoveConnectionByConnectionId(string connectionId)
        {
            // Skips null lists before delegating; RemoveConnection then repeats the owner search
            // itself.
            var userId = UserSessions.FirstOrDefault(u => u.Value != null && u.Value.Any(s => s.ConnectionId == connectionId)).Key;
            if (userId != Guid.Empty)
                RemoveConnection(connectionId);
        }

        private void RemoveOldConnection(Guid refreshToken)
        {
            // Same owner lookup as RemoveConnection, but keyed on refresh token rather than
            // connection id.
            var userId = UserSessions.FirstOrDefault(u => u.Value != null && u.Value.Any(s => s.RefreshToken == refreshToken)).Key;
            if (userId != Guid.Empty)
            {
                if (UserSessions.TryGetValue(userId, out var sessions))
                {
                    var session = sessions.FirstOrDefault(s => s.RefreshToken == refreshToken);
                    if (session != null)
                    {
                        RemoveConnection(session.ConnectionId);
                    }
                }
            }
        }

        public string ParseUserAgentManually(string userAgent)
        {
            var osRegex = new Regex(@"\(([^)]+)\)");
            var osMatch = osRegex.Match(userAgent);
            var os = osMatch.Success ? osMatch.Groups[1].Value : "Unknown OS";

            string browser = "Unknown Browser";

            // Edge strings also contain "Chrome", so this test must come first. Strings with "OPR"
            // and "Chrome" are also caught by the Chrome branch before the Opera test.
            if (userAgent.Contains("Edg"))
            {
                var edgeRegex = new Regex(@"Edg/([\d\.]+)");
                var edgeMatch = edgeRegex.Match(userAgent);
                browser = edgeMatch.Success ? $"Edge {edgeMatch.Groups[1].Value}" : "Edge";
            }
            else if (userAgent.Contains("Chrome"))
            {
                var chromeRegex = new Regex(@"Chrome/([\d\.]+)");
                var chromeMatch = chromeRegex.Match(userAgent);
                browser = chromeMatch.Success ? $"Chrome {chromeMatch.Groups[1].Value}" : "Chrome";
            }
            else if (userAgent.Contains("Firefox"))
            {
                var firefoxRegex = new Regex(@"Firefox/([\d\.]+)");
                var firefoxMatch = firefoxRegex.Match(userAgent);
                browser = firefoxMatch.Success ? $"Firefox {firefoxMatch.Groups[1].Value}" : "Firefox";
            }
            else if (userAgent.Contains("Safari") && !userAgent.Contains("Chrome"))
            {
                // Safari's version number comes from "Version/", which appears before the Safari
                // token.
                var safariRegex = new Regex(@"Version/([\d\.]+).*Safari");
                var safariMatch = safariRegex.Match(userAgent);
                browser = safariMatch.Success ? $"Safari {safariMatch.Groups[1].Value}" : "Safari";
            }
            else if (userAgent.Contains("Opera") || userAgent.Contains("OPR"))
            {
                var operaRegex = new Regex(@"(Opera|OPR)/([\d\.]+)");
                var operaMatch = operaRegex.Match(userAgent);
                // Group 1 holds the "Opera" or "OPR" name, so the version is in group 2.
                browser = operaMatch.Success ? $"Opera {operaMatch.Groups[2].Value}" : "Opera";
            }
            else if (userAgent.Contains("Gecko") && userAgent.Contains("rv:"))
            {
                var mozillaRegex = new Regex(@"rv:([\d\.]+)");
                var mozillaMatch = mozillaRegex.Match(userAgent);
                browser = mozillaMatch.Success ? $"Mozilla {mozillaMatch.Groups[1].Value}" : "Mozilla";
            }

            return $"{os} {browser}";
        }


    }
}
