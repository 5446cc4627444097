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
