/*
 * Records one login attempt: the user name, the result and the client address, with a fresh Guid
 * and UTC creation time set by the constructor.
 */
using Valvarel.RemoteAdministrator.Extensions;
using System;
using System.Linq;
using System.Net;
using System.ComponentModel.DataAnnotations.Schema;

namespace Valvarel.RemoteAdministrator.Models
{
    public class UserSession
    {
        #region Db Fields
        public Guid Id { get; set; }
        public string UserName { get; set; }
        public DateTime CreationTime { get; set; }
        public UserSessionResult SessionResult { get; set; }
        /// <summary>
        /// Uses the same numeric form as User.LastLoginHostAddress and is read and written as text
        /// through HostAddressIpAddress.
        /// </summary>
        public long? HostAddress { get; set; }

        #endregion

        #region Helpers Properties

        [NotMapped]
        public string HostAddressIpAddress
        {
            get => new IPAddress(HostAddress ?? 0).ReverseIp();
            // Text that is not an IP address makes IPAddress.Parse throw FormatException before
            // HostAddress changes.
            set => HostAddress =
                BitConverter.ToUInt32(IPAddress.Parse(value).GetAddressBytes().Reverse().ToArray());
        }
        #endregion

        #region Navigation Properties


        #endregion

        public UserSession()
        {
            this.Id = Guid.NewGuid();
            this.CreationTime = DateTime.UtcNow;
        }
    }
}
