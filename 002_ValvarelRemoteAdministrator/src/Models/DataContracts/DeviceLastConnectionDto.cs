using AutoMapper;
using Valvarel.RemoteAdministrator.Models;


namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// Number of devices for one last-connection type.
    /// </summary>
    public class DeviceLastConnectionDto
    {
        public long Count { get; set; }

        public DeviceLastConnectionType Type { get; set; }
    }
}
