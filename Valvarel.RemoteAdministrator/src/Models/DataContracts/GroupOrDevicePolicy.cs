/*
 * Ties an optional policy id and an untyped policy entry to the lists of group, device and user
 * GUIDs it applies to.
 */
using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class GroupOrDevicePolicy
    {
        public Guid? PolicyId { get; set; }
        /// <summary>
        /// The lists start empty, so callers can add to them without creating them first.
        /// </summary>
        public List<Guid> GroupsList { get; set; } = new List<Guid>();
        public List<Guid> DevicesList { get; set; } = new List<Guid>();
        public List<Guid> UsersList { get; set; } = new List<Guid>();
        public object PolicyEntry { get; set; }
    }
}
