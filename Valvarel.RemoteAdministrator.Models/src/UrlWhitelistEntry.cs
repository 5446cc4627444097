/*
 * A URL whitelist entry with a description, an IsDisabled switch and an optional owning user, tied
 * to the devices and groups in its two listed collections.
 */
using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models
{
    public class UrlWhitelistEntry : ITrackableEntity
    {
        public Guid Id { get; set; }
        public DateTime CreationTime { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public DateTime ModificationTime { get; set; }
        public Guid? ModifedByUserId { get; set; }
        public bool IsDisabled { get; set; }
        public Guid? UserId { get; set; }
        public virtual User User { get; set; }
        public string Description { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// Neither collection has an initializer, so both are null on a new object until they are
        /// set or loaded.
        /// </summary>
        public virtual ICollection<DeviceBlackAndWhiteEntry> ListedDevices { get; set; }
        public virtual ICollection<GroupBlackAndWhiteEntry> ListedGroups { get; set; }
    }
}
