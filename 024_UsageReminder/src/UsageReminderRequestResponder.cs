/*
 * Routes two kinds of input for the usage reminder. A daily trigger goes straight to the
 * notification manager. Notification-action events from the messaging hub are deserialized to a
 * NotificationAction and accepted only if the NotificationID is one of seven known IDs. Accepted
 * events are handed to VantageToolbarToastAgent on a thread-pool task; the agent deserializes the
 * payload again and acts on it. Any other event is logged and dropped.
 */
using System;
using System.Threading.Tasks;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Commands;
using Evritra.Modern.CoreTypes.Utilities;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;
using Serializer = Evritra.Modern.CoreTypes.Utilities.Serializer;
using UsageReminder.Services;

namespace UsageReminder
{
    public class UsageReminderRequestResponder
    {
        public readonly NotificationManager _notificationManager;
        private readonly VantageToolbarToastAgent _vantageToolbarToastAgent = null;

        public UsageReminderRequestResponder()
        {
            _notificationManager = new NotificationManager();
            _vantageToolbarToastAgent = new VantageToolbarToastAgent();
        }
        /// <summary>
        /// Responds to Daily Event
        /// </summary>
        /// <returns></returns>
        public async Task RespondToDailyEventAsync()
        {
            await _notificationManager.GetNotificationsToDisplayAsync();
        }

        /// <summary>
        /// Receive message from vantage center
        /// </summary>
        /// <param name="event"></param>
        /// <returns></returns>
        public async Task LaunchMsgActionAsync(Event @event)
        {
            // Filtering here keeps events the toast agent does not recognize from ever reaching
            // it. The handler's bool result is not used by this method.
            if (IsMessageForVttModule(@event))
            {
                // Task.Run keeps the agent's synchronous file, registry and process work off the
                // caller's thread. Because it is awaited, this method completes only after the
                // handler returns.
                await Task.Run(() => HandleReceiveMessageFromVantageToolbarToast(@event));
            }
            else
            {
                Logger.Log(Logger.Level.Info, "LaunchMsgActionAsync error: not IsMessageForVttModule");
            }
        }

        /// <summary>
        /// Receive message from VTT
        /// </summary>
        /// <param name="event"></param>
        private bool HandleReceiveMessageFromVantageToolbarToast(Event @event)
        {
            // Any exception from the agent is logged here and turned into false instead of
            // reaching LaunchMsgActionAsync. That includes a failed integer parse of a stored
            // privacy count.
            try
            {
                if (_vantageToolbarToastAgent != null)
                {
                    return _vantageToolbarToastAgent.HandleReceiveMessageFromVantageToolbarToast(@event);
                }
            }
            catch (Exception exception)
            {
                Logger.Log(Logger.Level.Error, "VTT 2 - Exception occured in HandleReceiveMessageFromVantageToolbarToast: " + exception.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns true only for a non-null event whose payload deserializes and names one of the
        /// seven IDs below.
        /// </summary>
        private bool IsMessageForVttModule(Event @event)
        {
            if (@event == null)
            {
                return false;
            }
            var payLoadEventArgs = Serializer.Deserialize<NotificationAction>(@event.EventArgs);
            if (payLoadEventArgs == null)
            {                
                return false;
            }
            // These are the three toast IDs and four privacy IDs that VantageToolbarToastAgent
            // handles. The comparison ignores case, so lowercase GUID text also matches. An ID
            // added to the agent but not here would still be rejected before reaching it.
            if (string.Equals(payLoadEventArgs.NotificationID, "B5E6ED0C-3AE8-4435-B6F1-596F946450B6", StringComparison.InvariantCultureIgnoreCase)
                || string.Equals(payLoadEventArgs.NotificationID, "529387D9-83A2-418E-90A7-3FBBF6E0A12D", StringComparison.InvariantCultureIgnoreCase)
                || string.Equals(payLoadEventArgs.NotificationID, "7CC4E9F6-3753-5150-969D-242F57861FE6", StringComparison.InvariantCultureIgnoreCase)
                || string.Equals(payLoadEventArgs.NotificationID, "D971231A-2525-45DB-8372-5A2AFFD024E3", StringComparison.InvariantCultureIgnoreCase)
                || string.Equals(payLoadEventArgs.NotificationID, "863A8C52-30EB-4BEA-8B40-5DBCD354FDFA", StringComparison.InvariantCultureIgnoreCase)
                || string.Equals(payLoadEventArgs.NotificationID, "97501F0D-DE1C-4274-B518-E8D745C193C9", StringComparison.InvariantCultureIgnoreCase)
                || string.Equals(payLoadEventArgs.NotificationID, "29E9679E-5147-46FD-9C45-A7A52ECCAC34", StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }
    }
}
