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

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// The buckets of devices by their last connection: within a day, within fourteen days, longer.
    /// </summary>
    public enum DeviceLastConnectionType
    {
        OneDay = 0,
        FourteenDays = 1,
        MoreThanFourteenDays = 2
    }
}
