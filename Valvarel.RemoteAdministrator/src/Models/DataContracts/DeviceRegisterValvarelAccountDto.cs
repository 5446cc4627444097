/*
 * Holds the username, password, agent type and device identifiers used to register a device
 * against an account, with no validation or mapping of its own.
 */
using System;
using System.Collections.Generic;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class DeviceRegisterValvarelAccountDto
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public AgentType Type { get; set; }
        public ICollection< DeviceIdentifierDto> DeviceIdentifiers { get; set; }
    }
}
