/*
 * Stores one settings Value string for a user, linked by the nullable UserId and the User
 * navigation.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models
{
    public class SettingsForPartnerUser : ITrackableEntity
    {
        /// <summary>
        /// Only Id is assigned here; unlike ServerTask, CreationTime keeps its default until
        /// something else sets it.
        /// </summary>
        public SettingsForPartnerUser()
        {
            Id = Guid.NewGuid();
        }

        public Guid Id { get; set; }
        public DateTime CreationTime { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public DateTime ModificationTime { get; set; }
        public Guid? ModifedByUserId { get; set; }
        public Guid? UserId { get; set; }
        public virtual User User { get; set; }
        public string Value { get; set; }
    }
}
