/*
 * Holds one policy identifier for a device, with no other data or behaviour.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class DevicePolicyDto
    {
        public Guid PolicyId { get; set; }
    }
}
