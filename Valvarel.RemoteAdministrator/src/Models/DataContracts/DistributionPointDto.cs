/*
 * Holds a distribution point address with the group and device ids it serves; both lists start
 * empty instead of null.
 */
using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class DistributionPointDto
    {
        public string Address { get; set; }

        public List<Guid> GroupList { get; set; } = new List<Guid>();

        public List<Guid> DeviceList { get; set; } = new List<Guid>();
    }
}
