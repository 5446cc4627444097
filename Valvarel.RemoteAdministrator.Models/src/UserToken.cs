/*
 * Token record for a user with creation and expiry times and a used flag. The constructor assigns
 * a new Guid and a UTC creation time, while ExpireTime stays DateTime.MinValue until set.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models
{
    public class UserToken
    {
        #region Db Fields
        public Guid Id { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime ExpireTime { get; set; }
        public Guid UserId { get; set; }
        #endregion

        #region Navigation Properties
        public virtual User User { get; set; }
        #endregion

        #region Helpers Properties
        public bool IsUsed { get; set; }

        public UserToken()
        {
            Id = Guid.NewGuid();
            CreationTime= DateTime.UtcNow;
        }

        #endregion
    }
}
