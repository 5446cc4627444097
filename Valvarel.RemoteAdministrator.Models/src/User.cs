/*
 * Console user account entity stored through EF Core. It holds login settings, page permissions,
 * preferences and a parent/sub-user link through ParentUserId, ParentUser and SubUsers. The
 * constructor and initializers give SubUsers, UserTokens and PermittedGroups empty lists, while
 * Devices starts null. HostAddressIpAddress is an unmapped view of LastLoginHostAddress that
 * converts between the stored number and IP text.
 */
using Valvarel.RemoteAdministrator.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Net;

namespace Valvarel.RemoteAdministrator.Models
{
    public class User : ITrackableEntity, IEntity
    {
        public bool IsActive { get; set; } = true;
        public virtual ICollection<User> SubUsers { get; set; } = new List<User>();

        public User()
        {
            UserTokens = new List<UserToken>();
            PermittedGroups = new List<PermittedGroup>();
        }

        #region Db Fields
        public Guid Id { get; set; }
        public DateTime CreationTime { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public DateTime ModificationTime { get; set; }
        public Guid? ModifedByUserId { get; set; }
        public string FullName { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public int TimezoneOffset { get; set; }
        public string Culture { get; set; }
        public bool IsLoginEnable { get; set; }
        public bool IsRegisterDeviceEnable { get; set; }
        public DateTime LastLoginTime { get; set; }
        /// <summary>
        /// Holds the last login address as a number produced by the HostAddressIpAddress setter,
        /// and it is null when no address has been recorded.
        /// </summary>
        public long? LastLoginHostAddress { get; set; }
        public bool IsVisible { get; set; }
        public PageId SumOfPageId { get; set; }
        public string PhoneNumber { get; set; }
        public string DistinguishedName { get; set; }
        public Guid? LdapServerId { get; set; }

        public string PermittedIpAddresses { get; set; }
        public PageId FavoritePageId { get; set; }
        public PageId WritePermissionId { get; set; }
        public UserRole Role { get; set; }

        public virtual ICollection<PermittedGroup> PermittedGroups { get; set; }
        public virtual ICollection<UserToken> UserTokens { get; set; }
        public virtual ICollection<Device> Devices { get; set; }
        public WidgetType WidgetType { get; set; }
        public Pagination DefaultPagination { get; set; }
        public string CompanyName { get; set; }
        public Guid? ParentUserId { get; set; }
        public virtual User ParentUser { get; set; }
        public bool IsLocalUser { get; set; }
        public ResellerType ResellerType { get; set; }
        public ThemeMode ThemeMode { get; set; }
        public ExpiredTimeFlag ExpireTime { get; set; }
        public DateTime? LastPasswordChange { get; set; }
        public bool IsSingleSession { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime? ReactivateDate { get; set; }
        public string LoginUserRestriction { get; set; }
        public bool IsVerified { get; set; }
        public bool Is2FAEnabled { get; set; }
        #endregion

        #region Helper Properties
        [NotMapped]
        public string HostAddressIpAddress
        {
            // A null stored value is treated as 0, and the resulting IPAddress is passed through
            // ReverseIp before it is returned as text.
            get => new IPAddress(LastLoginHostAddress ?? 0).ReverseIp();
            set => LastLoginHostAddress =
                BitConverter.ToUInt32(IPAddress.Parse(value).GetAddressBytes().Reverse().ToArray());
        }
        #endregion
    }
}
