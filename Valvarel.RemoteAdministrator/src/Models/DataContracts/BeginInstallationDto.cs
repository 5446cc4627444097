using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// The install request sent to a distribution point (api/Devices/installSoftware): the devices
    /// to install, the culture for messages, the server task the result is reported against and the
    /// agent service address the installed agents connect to.
    /// </summary>
    public class BeginInstallationDto
    {
        public List<DistInstallerDto> LansaRaInstallerDtos { get; set; }
        public string Culture { get; set; }
        public Guid ServerTaskId { get; set; }
        public string AgentServiceAddress { get; set; }
    }
}
