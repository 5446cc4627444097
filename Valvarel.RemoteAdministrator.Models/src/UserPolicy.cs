/*
 * Join entity that assigns a Policy to a User, with creation and modification tracking fields.
 */
using System;


namespace Valvarel.RemoteAdministrator.Models
{
    public class UserPolicy : ITrackableEntity, IEntity
    {
        public UserPolicy()
        {
        }

        #region Db Fields
        public Guid Id { get; set; }
        public DateTime CreationTime {get;set;}
        public Guid? CreatedByUserId { get; set; }
        public DateTime ModificationTime { get; set; }
        public Guid? ModifedByUserId { get; set; }
        public Guid UserId { get; set; }
        public virtual User User { get; set; }
        public Guid PolicyId { get; set; }
        public virtual Policy Policy { get; set; }

        /// <summary>
        /// Ordinal is a plain integer, and nothing in this class keeps it unique or contiguous per
        /// user.
        /// </summary>
        public int Ordinal { get; set; }
        #endregion

        #region Navigation Properties
        #endregion
    }
}
