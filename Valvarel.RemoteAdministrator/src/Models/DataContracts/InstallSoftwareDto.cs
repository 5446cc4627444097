/*
 * Requests an agent install of a given type and language on the selected devices, with the update
 * server named by a string id.
 */
using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class InstallSoftwareDto
    {
        public List<Guid> SelectedDevices { get; set; }
        public AgentType AgentType { get; set; }
        public Language Language { get; set; }
        public string UpdateServerId { get; set; }
    }
}
