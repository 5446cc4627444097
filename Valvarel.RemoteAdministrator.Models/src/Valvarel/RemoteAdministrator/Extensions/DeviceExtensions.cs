using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Extensions;

public static class DeviceExtensions
{
    /// <summary>
    /// Online when the device was seen in the last ten minutes, else offline.
    /// </summary>
    public static AgentConnectivityStatus GetConnectivityStatus(this Device device) =>
        device.LastSeenTime >= GeneralVariables.GetTenMinutesAgo() ? AgentConnectivityStatus.Online : AgentConnectivityStatus.Offline;
}
