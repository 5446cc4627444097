/*
 * Per-user record holding a DevicesColumn string, tied to its owner by UserId and the User
 * navigation, with creation and modification tracking fields.
 */
using System;


namespace Valvarel.RemoteAdministrator.Models
{
    public class UserColumnInfo : ITrackableEntity, IEntity
    {
        public UserColumnInfo()
        {
        }

        #region Db Fields
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string DevicesColumn { get; set; }
        public DateTime CreationTime {get;set;}
        public Guid? CreatedByUserId { get; set; }
        public DateTime ModificationTime { get; set; }
        public Guid? ModifedByUserId { get; set; }

        #endregion

        #region Navigation Properties
        public virtual User User { get; set; }
        #endregion
    }
}
