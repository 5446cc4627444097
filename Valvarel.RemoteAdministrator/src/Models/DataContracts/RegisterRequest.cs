/*
 * Describes an agent registering itself: its agent type, its device identifiers, and an optional
 * install location id, which may be null.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    using Valvarel.RemoteAdministrator.Models;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    public class RegisterRequest
    {
        public AgentType Type { get; set; }

        public ICollection<DeviceIdentifierDto> DeviceIdentifiers { get; set; }

        public Guid? InstallLocation { get; set; }
    }
}
