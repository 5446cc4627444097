/*
 * Carries account credentials, an agent type and device identifiers for registering a device.
 */
namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    using System.Collections.Generic;
    using Valvarel.RemoteAdministrator.Models;
    using Valvarel.RemoteAdministrator.Models.DataContracts;

    public class DeviceRegisterValvarelAccountDto
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public AgentType Type { get; set; }

        /// <summary>
        /// Has no initializer, so it is null until assigned.
        /// </summary>
        public ICollection<DeviceIdentifierDto> DeviceIdentifiers { get; set; }
    }
}
