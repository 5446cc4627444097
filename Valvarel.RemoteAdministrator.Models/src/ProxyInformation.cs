/*
 * Holds proxy settings: host, username and password, each limited to 2000 characters by
 * StringLength, plus two use flags, a port and an int Type.
 */
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models
{
    public class ProxyInformation
    {
        public ProxyInformation()
        {

        }

        [StringLength(2000, ErrorMessage = "Proxy Information Host must be max 2000 characters.")]
        public string Host { get; set; }

        [StringLength(2000, ErrorMessage = "Proxy Information Username must be max 2000 characters.")]
        public string Username { get; set; }

        [StringLength(2000, ErrorMessage = "Proxy Information Password must be max 2000 characters.")]
        public string Password { get; set; }

        public bool UseProxy { get; set; }

        public bool UseDefaultConnection { get; set; }

        public int Port { get; set; }

        /// <summary>
        /// A raw int rather than an enum, so any value passes this class.
        /// </summary>
        public int Type { get; set; }
    }
}
