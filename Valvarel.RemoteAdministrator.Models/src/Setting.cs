/*
 * A stored setting whose key and value are both strings, with the identity and audit fields of
 * ITrackableEntity.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models
{
    public class Setting : ITrackableEntity
    {
        public Guid Id { get; set; }
        public DateTime CreationTime { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public DateTime ModificationTime { get; set; }
        public Guid? ModifedByUserId { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
