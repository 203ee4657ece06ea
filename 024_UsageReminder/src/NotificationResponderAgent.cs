/*
 * Routes an incoming event either to a metrics opt-in handler or to the general
 * UsageReminderRequestResponder. The event's EventArgs text is deserialized as a
 * NotificationAction. If its id equals one of MetricsToastResponder's two toast ids, ignoring
 * case, the matching handler runs. Anything else, including a payload that deserializes to null,
 * is passed whole to LaunchMsgActionAsync. Each metrics handler acts only when the notification
 * arguments contain choice=agree.
 */
using System;
using System.Threading.Tasks;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Commands;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.Modern.Utilities.Services;
using UsageReminder.Model;
using UsageReminder.Utilities;
using Evritra.VantageService.Utilities.LogUtil;

using LogLevel = Evritra.VantageService.Utilities.LogUtil.Logger.Level;

namespace UsageReminder
{
    public class NotificationResponderAgent
    {
        private readonly UsageReminderRequestResponder _usageRequestResponder = new UsageReminderRequestResponder();

        public NotificationResponderAgent()
        {
        }

        public async Task HandleNotificationAsync(Event @event)
        {
            // A null event, a null EventArgs or whitespace-only text is rejected with an exception
            // before any deserialization.
            if (string.IsNullOrWhiteSpace(@event?.EventArgs))
            {
                throw new ArgumentNullException("NotificationResponderAgent: InvalidArgs for HandleNotificationAsync");
            }

            NotificationAction notification = Evritra.Modern.Utilities.Services.Serializer.Deserialize<NotificationAction>(@event.EventArgs);

            if (notification != null)
            {
                Logger.Log(LogLevel.Info, $"Notification received. NotificationId: {notification.NotificationID}, Argument: {notification.NotificationArguments}");

                if (MetricsToastResponder.VantageMetricsToastMsgId.Equals(notification.NotificationID, StringComparison.InvariantCultureIgnoreCase))
                {
                    // This handler runs synchronously; the return that follows keeps the event
                    // from also being forwarded to the general responder.
                    HandleVantageMetricsNotificationAsync(notification);
                    return;
                }

                if (MetricsToastResponder.DeviceMetricsToastMsgId.Equals(notification.NotificationID, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Awaited, so the device state change finishes before the method returns; the
                    // event is not forwarded afterward.
                    await HandleDeviceMetricsNotificationAsync(notification);
                    return;
                }
            }
            // default to comms call for one way notification (from Vantage)
            await _usageRequestResponder.LaunchMsgActionAsync(@event);
        }

        /// <summary>
        /// Handle Vantage metrics notification
        /// </summary>
        /// <param name="notification"></param>
        private void HandleVantageMetricsNotificationAsync(NotificationAction notification)
        {
            // Substring match ignoring case: arguments such as "id=1&choice=Agree" count as
            // agreement. Any other choice, or null arguments, leaves the registry untouched.
            if (notification?.NotificationArguments != null && notification.NotificationArguments.IndexOf("choice=agree", StringComparison.OrdinalIgnoreCase) != -1)
            {
                Logger.Log(LogLevel.Info, $"{nameof(HandleVantageMetricsNotificationAsync)}: Agree button clicked for vantage metrics toast.");

                //User chose to enable Metrics sending
                VantageMetricsRegistryAgent vantageMetricsRegistryAgent = new VantageMetricsRegistryAgent();
                // Writes "1" through a separate VantageMetricsRegistryAgent; nothing here records
                // a decline.
                vantageMetricsRegistryAgent.SetRegistryValue("1");
            }
        }

        /// <summary>
        /// Handle device metrics notification
        /// </summary>
        /// <param name="notification"></param>
        private async Task HandleDeviceMetricsNotificationAsync(NotificationAction notification)
        {
            // Same agree test as the Vantage handler; without a match no state is changed.
            if (notification?.NotificationArguments != null && notification.NotificationArguments.IndexOf("choice=agree", StringComparison.OrdinalIgnoreCase) != -1)
            {
                Logger.Log(LogLevel.Info, $"{nameof(HandleVantageMetricsNotificationAsync)}: Agree button clicked for device metrics toast.");

                //User clicked on Turn On button on the notification window
                DeviceMetricsAgent deviceMetricsAgent = new DeviceMetricsAgent();
                // Sets the device metrics state to DeviceMetricsAgent.StateOn and awaits the
                // result before returning.
                await deviceMetricsAgent.SetDeviceMetricsStateAsync(DeviceMetricsAgent.StateOn);
            }
        }

    }
}
