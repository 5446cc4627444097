// Stand-in for the mobile push-notification library (Apple and Android push services), which no
// registry serves here and whose services this machine can't reach. It sends nothing.
namespace PushNotification.Core
{
    /// <summary>
    /// A notification handed to a push channel.
    /// </summary>
    public interface INotification
    {
    }

    /// <summary>
    /// A connection to one push service.
    /// </summary>
    public interface IPushChannel
    {
    }
}

namespace Valvarel.RemoteAdministrator.Net
{
    using Valvarel.RemoteAdministrator.Models;

    /// <summary>
    /// Stand-in for the push manager that hands a payload to Apple's or Google's push service for
    /// a mobile agent. Those services are out of reach here: nothing is sent, and each call says so
    /// on the console.
    /// </summary>
    public class PushNotificationManager
    {
        public void SendCustomPush(ValvarelOperatingSystem operatingSystem, string deviceToken, AgentTaskType taskType, object payload)
        {
            Console.WriteLine($"Push to {operatingSystem} device not sent ({taskType}): no push service is reachable.");
        }
    }
}
