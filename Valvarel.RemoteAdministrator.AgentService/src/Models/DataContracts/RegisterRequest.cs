/*
 * Carries an agent's registration data: its type, its device identifiers and an optional install
 * location Guid.
 */
using Valvarel.RemoteAdministrator.Models;
using System;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class RegisterRequest
    {
        public AgentType Type { get; set; }
        /// <summary>
        /// Has no initializer, so it is null unless a collection is supplied.
        /// </summary>
        public System.Collections.Generic.ICollection<DeviceIdentifierDto> DeviceIdentifiers { get; set; }
        public Guid? InstallLocation { get; set; }
    }
}
