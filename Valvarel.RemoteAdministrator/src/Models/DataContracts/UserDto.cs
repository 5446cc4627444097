/*
 * Carries a user's profile, credentials, permissions, session and display settings between layers.
 * StringLength attributes cap each text field, so data-annotation validation rejects longer values
 * with the attached message. Numbers, enums, Guids and flags carry no checks in this class.
 */
using Valvarel.RemoteAdministrator.Models;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class UserDto
    {
        public Guid Id { get; set; }

        /// <summary>
        /// StringLength sets only a maximum here, so null and empty names pass validation.
        /// </summary>
        [StringLength(100, ErrorMessage = "Username must be between max 100 characters.")]
        public string Name { get; set; }

        [StringLength(2000, ErrorMessage = "Fullname must be max 2000 characters.")]
        public string FullName { get; set; }

        [StringLength(2000, ErrorMessage = "Description must be max 2000 characters.")]
        public string Description { get; set; }

        [StringLength(254, ErrorMessage = "Email must be between max 254 characters.")]
        public string Email { get; set; }

        /// <summary>
        /// Password, OldPassword and ConfirmPassword share the 10240 cap, and nothing in this class
        /// compares them with each other.
        /// </summary>
        [StringLength(10240, ErrorMessage = "Password must be max 10240 characters.")]
        public string Password { get; set; }

        [StringLength(10240, ErrorMessage = "OldPassword must be max 10240 characters.")]
        public string OldPassword { get; set; }

        [StringLength(10240, ErrorMessage = "ConfirmPassword must be max 10240 characters.")]
        public string ConfirmPassword { get; set; }

        public int TimezoneOffset { get; set; }

        /// <summary>
        /// A two-character cap: "en" passes, but "en-US" has five characters and fails.
        /// </summary>
        [StringLength(2, ErrorMessage = "Culture must be max 2 characters.")]
        public string Culture { get; set; }

        /// <summary>
        /// Validation uses the numeric argument, so values longer than 14 characters fail.
        /// </summary>
        [StringLength(14, ErrorMessage = "PhoneNumber must be max 15 characters.")]
        public string PhoneNumber { get; set; }
        public UserRole Role { get; set; }

        public PageId SumOfPageId { get; set; }

        public bool IsLoginEnable { get; set; }

        public bool IsRegisterDeviceEnable { get; set; }

        [StringLength(2000, ErrorMessage = "DistinguishedName must be max 2000 characters.")]
        public string DistinguishedName { get; set; }

        public int RegisterDevicesCount { get; set; }

        [StringLength(2000, ErrorMessage = "PermittedIpAddresses must be max 2000 characters.")]
        public string PermittedIpAddresses { get; set; }

        /// <summary>
        /// There is no initializer, so this list is null until it is assigned.
        /// </summary>
        public List<Guid> PermittedGroupIds { get; set; }

        public PageId WritePermissionId { get; set; }

        public Pagination DefaultPagination { get; set; }

        public ResellerType ResellerType { get; set; }

        public ThemeMode ThemeMode { get; set; }

        public ExpiredTimeFlag ExpireTime { get; set; }

        public Guid LdapServerId { get; set; }

        /// <summary>
        /// Nullable, so a user with no recorded password change can carry null.
        /// </summary>
        public DateTime? LastPasswordChange { get; set; }

        public bool IsSingleSession { get; set; }

        public bool IsVerified { get; set; }

        public bool Is2FAEnabled { get; set; }

        public LoginUserRestrictionDto LoginUserRestrictionDto { get; set; }
    }
}
