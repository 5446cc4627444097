/*
 * Static handlers whose signatures match push-notification callbacks: subscription changed or
 * expired, notification sent or failed, channel created or destroyed, and channel or service
 * exceptions. Every body is empty, so attaching any of them accepts the event and takes no action
 * on it.
 */
using PushNotification.Core;

namespace Valvarel.RemoteAdministrator.Net
{
    internal class PushNotificationEvent
    {
        public static void DeviceSubscriptionChanged(object sender, string oldSubscriptionId, string newSubscriptionId, INotification notification)
        {
        }

        public static void NotificationSent(object sender, INotification notification)
        {
        }

        /// <summary>
        /// The failure exception is neither rethrown nor recorded here, so a failed notification
        /// ends in this handler.
        /// </summary>
        public static void NotificationFailed(object sender, INotification notification, Exception notificationFailureException)
        {
        }

        public static void ChannelException(object sender, IPushChannel channel, Exception exception)
        {
        }

        public static void ServiceException(object sender, Exception exception)
        {
        }

        public static void DeviceSubscriptionExpired(object sender, string expiredDeviceSubscriptionId, DateTime timestamp, INotification notification)
        {
        }

        public static void ChannelDestroyed(object sender)
        {
        }

        public static void ChannelCreated(object sender, IPushChannel pushChannel)
        {
        }
    }
}
