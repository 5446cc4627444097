/*
 * Records one client connection: its connection id, refresh token, user agent, IP address and
 * connection time.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models
{
    public class SessionInfo
    {
        public string ConnectionId { get; set; }
        public Guid RefreshToken { get; set; }
        public string UserAgent { get; set; }
        public string IpAddress { get; set; }
        public DateTime ConnectionTime { get; set; }
    }
}
