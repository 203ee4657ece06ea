/*
 * Responds to a toast notification activation. The shared instance parses the activation's
 * query-string arguments into a NotificationAction, the clicked button text and the matching
 * Message, and every later step works from that one result. Those steps run in a fixed order:
 * launch the arguments as a protocol URI when they qualify, send the action as XML to the named
 * plugin, fire a named event carrying its JSON, and finally log a click metric. Message lookup
 * tries, in order, a resource, the local repository, the campaign digest, and then a forced engine
 * initialization. Exceptions from this flow are logged and not rethrown.
 */
using GenericMessagingAddin.Model;
using GenericMessagingAddin.PayloadTypes.Messaging;
using ForwardMessageInvocationCommand = GenericMessagingAddin.PayloadTypes.Messaging.ForwardMessageInvocationCommand;
using GenericMessagingAddin.Services.Cloud;
using GenericMessagingAddin.Services.Repositories.Messages;
using GenericMessagingAddin.Shared.CoreTypes.Contracts.Messaging;
using GenericMessagingAddin.Shared.Telemetry;
using GenericMessagingAddin.Shared.Utilities;
using GenericMessagingAddin.Utilities;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using SLRecs;
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Web;
using Windows.System;

namespace GenericMessagingAddin.Services.NotificationHandler
{
    public class NotificationResponder
    {
        /// <summary>
        /// Lazy in its default mode builds the single instance once, thread-safely, on the first
        /// GetInstance call; the private constructor keeps other code from creating more.
        /// </summary>
        private static readonly Lazy<NotificationResponder> Instance = new Lazy<NotificationResponder>(() => new NotificationResponder());

        private NotificationResponder()
        {

        }

        public static NotificationResponder GetInstance()
        {
            return Instance.Value;
        }

        /// <summary>
        /// A null request does nothing. DispatchNotificationToAddin has no try block of its own, so
        /// an exception there lands in the catch below and the click metric is never logged.
        /// </summary>
        public async Task HandleNotificationAsync(ForwardMessageInvocationCommand.NotificationInvokedDetailsRequest request)
        {
            try
            {
                if (request != null)
                {
                    // Item1 is the action, Item2 the button text, and Item3 the message or null.
                    // The whole tuple is null when the arguments are empty, hold no query string
                    // or yield no pairs. Each step below then gets null and returns quietly,
                    // except for the warning in DispatchNotificationToAddin.
                    Tuple<NotificationAction, string, Message> result = await ParseNotification(request);
                    await HandleMessageCenterActionAsync(result?.Item1, result?.Item3);
                    // This call returns no task and is not awaited, so the addin event below is
                    // fired only after it returns.
                    DispatchNotificationToPluginAsync(result?.Item1);
                    DispatchNotificationToAddin(result?.Item1);
                    await LogClickedActionMetricAsync(result);
                }

            }
            catch (Exception e)
            {
                // Only the exception message is logged; the stack trace is dropped.
                LogUtil.Logger.Error(e.Message);
            }
        }


        private async Task<Tuple<NotificationAction, string, Message>> ParseNotification(ForwardMessageInvocationCommand.NotificationInvokedDetailsRequest notificationInvokedRequest)
        {
            LogUtil.Logger.Info("Started Parsing the notification in ParseNotification()");
            string notificationId = string.Empty;
            string pluginName = string.Empty;
            string buttonClicked = string.Empty;
            string sessionId = string.Empty;
            string activationType = string.Empty;
            Message message = null;

            if (notificationInvokedRequest == null || string.IsNullOrEmpty(notificationInvokedRequest.Arguments))
            {
                return null;
            }

            string queryString = ToastActionArgumentHelper.PickQueryStringFromArguments(notificationInvokedRequest.Arguments);

            if (string.IsNullOrWhiteSpace(queryString))
            {
                return null;
            }


            // ParseQueryString URL-decodes values. A segment without '=' gets a null key, which
            // the loop skips, and a repeated key returns its values joined by commas.
            NameValueCollection keyPairs = HttpUtility.ParseQueryString(queryString);
            if (keyPairs.Count <= 0)
            {
                return null;
            }

            foreach (string key in keyPairs)
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                // Keys are lowercased with the invariant culture, so "NotificationId" and
                // "notificationID" both match; keys that match none of these tests are ignored.
                if (key.ToLowerInvariant() == "notificationid")
                {

                    notificationId = keyPairs[key];
                    // The message is loaded inside the loop, so it exists before its SessionId is
                    // set below. A failed lookup returns null rather than throwing.
                    message = await GetMessageFromNotificationId(notificationId);
                    continue;
                }

                if (key.ToLowerInvariant() == "plugin")
                {

                    pluginName = keyPairs[key];
                    continue;
                }

                if (key.ToLowerInvariant() == "buttonclicked")
                {
                    buttonClicked = keyPairs[key];
                    continue;
                }
                if (key.ToLowerInvariant() == "telemetry_sessionid")
                {
                    sessionId = keyPairs[key];
                    continue;
                }
                if (key.ToLowerInvariant() == "activationtype")
                {
                    activationType = keyPairs[key];
                    continue;
                }
            }

            NotificationAction notificationAction = new NotificationAction
            {
                NotificationArguments = notificationInvokedRequest.Arguments,
                NotificationID = notificationId,
                PluginName = pluginName,
            };

            if (message != null)
            {
                // This runs even when no telemetry_sessionid key was present, which leaves
                // SessionId empty; the metric path then falls back to a SessionId argument for
                // ordinary toast messages.
                message.SessionId = sessionId;
            }

            // Example: "notificationId=…&activationType=Protocol" with no buttonClicked reports
            // the button as "Protocol". An explicit buttonClicked value always wins.
            if (string.IsNullOrWhiteSpace(buttonClicked) && "protocol".Equals(activationType, StringComparison.InvariantCultureIgnoreCase))
            {
                buttonClicked = activationType;
            }

            return new Tuple<NotificationAction, string, Message>(notificationAction, buttonClicked, message);
        }


        /// <summary>
        /// Returns the value of the first key equal to wantedKey, ignoring case, or an empty string
        /// when the arguments or query are blank or the key is absent. It parses afresh on each
        /// call, so the metric path parses the same arguments up to three times.
        /// </summary>
        private string GetSpecialKeyValueFromArguments(string arguments, string wantedKey)
        {
            if (string.IsNullOrWhiteSpace(arguments))
            {
                return string.Empty;
            }

            string queryString = ToastActionArgumentHelper.PickQueryStringFromArguments(arguments);

            if (string.IsNullOrWhiteSpace(queryString))
            {
                return string.Empty;
            }


            NameValueCollection keyPairs = HttpUtility.ParseQueryString(queryString);
            foreach (string key in keyPairs)
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                if (key.Equals(wantedKey, StringComparison.InvariantCultureIgnoreCase))
                {
                    return keyPairs[key];
                }
            }

            return string.Empty;
        }


        private async Task LogClickedActionMetricAsync(Tuple<NotificationAction, string, Message> result)
        {
            var notificationId = result?.Item1?.NotificationID;
            var buttonClicked = result?.Item2;
            var message = result?.Item3;

            try
            {
                // Both values are needed, so a click whose message cannot be resolved logs no
                // metric.
                if (!string.IsNullOrWhiteSpace(notificationId) && message != null)
                {
                    // The two type names are matched exactly and case-sensitively; either one
                    // sends a critical-popup event instead of toast metrics.
                    if (message.MessageType.Equals(@"DesktopMessage") || message.MessageType.Equals(@"SLRecsMessage")) // Critical popup
                    {
                        var setting = EventFactory.CreateCriticalPopupClickedEvent(message.Association, Convert.ToString(message.Id), message.Title, message.SessionId, buttonClicked);
                        await EventLogger.GetInstance().Log(setting);
                    }
                    else
                    {
                        var clickedArea = GetSpecialKeyValueFromArguments(result?.Item1?.NotificationArguments, "ClickArea");
                        var showLocation = GetSpecialKeyValueFromArguments(result?.Item1?.NotificationArguments, "ShowLocation");
                        // The SessionId argument is used only when telemetry_sessionid left the
                        // message's session empty.
                        message.SessionId = string.IsNullOrEmpty(message.SessionId) ? GetSpecialKeyValueFromArguments(result?.Item1?.NotificationArguments, "SessionId") : message.SessionId;
                        ToastMetricsHelper.GetInstance().SendMessageClickedMetrics(message, buttonClicked, clickedArea, showLocation);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("NotificationResponder: exception trying to log the clicked metric for notificationId: " + notificationId + ". ErrMsg:" + e.Message);
            }

        }


        private void DispatchNotificationToPluginAsync(NotificationAction notificationAction)
        {
            try
            {
                // A whitespace-only plugin name is skipped here, but DispatchNotificationToAddin
                // tests only for null or empty, so that name still gets an event.
                if (notificationAction != null && !string.IsNullOrWhiteSpace(notificationAction.PluginName))
                {
                    LogUtil.Logger.Info(" Started dispatching the Notification to the plugin: " + notificationAction.PluginName);
                    var xmlPayload = notificationAction.ToXml();
                    ImcRequestAgent imcRequestAgent = new ImcRequestAgent();
                    // The request goes to the plugin named in the notification, using the
                    // contract's name and its receive-message-action command, with the action
                    // serialized as XML.
                    imcRequestAgent.MakeRequest(notificationAction.PluginName, ContractConstants.Get.ContractName, ContractConstants.Get.CommandNameReceiveMessageAction, xmlPayload);
                    LogUtil.Logger.Info("Notification dispatched to the plugin: " + notificationAction.PluginName);
                }

            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while DispatchNotificationToPluginAsync. ErrMsg: " + e.Message);
            }

        }


        private void DispatchNotificationToAddin(NotificationAction notificationAction)
        {
            if (notificationAction == null || string.IsNullOrEmpty(notificationAction.PluginName))
            {
                LogUtil.Logger.Warn($"Skip DispatchNotificationToAddinAsync since parameter is null or null/empty pluginName");
                return;
            }

            // Example: plugin "Foo" gives the event name "Foo_MessagingNotification".
            Event @event = new Event
            {
                Name = notificationAction.PluginName + "_" + "MessagingNotification",
                EventArgs = notificationAction.ToJson()
            };

            var result = Evritra.VantageService.Utilities.EventHub.EventHelper.FireCustomEvent(@event);

            // Any nonzero return is treated as failure and logged as a warning; the info line
            // below is written in both cases.
            if (result != 0)
            {
                LogUtil.Logger.Warn($"Failed to DispatchNotificationToAddinAsync. ErrCode: {result}");
            }

            LogUtil.Logger.Info($"Dispatch Notification To Addin {@event.Name}, result : {result}");
        }


        private async Task HandleMessageCenterActionAsync(NotificationAction notificationAction, Message message)
        {
            try
            {
                // The substring tests ignore case. Arguments containing
                // "activationType=foreground" or "activationType=background" are never launched
                // here; only other activation forms can reach the launch.
                if (!string.IsNullOrWhiteSpace(notificationAction?.NotificationArguments)
                   && notificationAction?.NotificationArguments.IndexOf("activationType=background", StringComparison.InvariantCultureIgnoreCase) == -1
                   && notificationAction?.NotificationArguments.IndexOf("activationType=foreground", StringComparison.InvariantCultureIgnoreCase) == -1)
                {
                    if (ToastActionArgumentHelper.IsValidProtocolCommand(notificationAction.NotificationArguments))
                    {
                        LauncherOptions launcherOptions = new LauncherOptions();
                        if (ToastActionArgumentHelper.IsVantageProtocol(notificationAction.NotificationArguments))
                        {
                            // The target is the loaded message's package family name, or a fixed
                            // name when no message was found. For protocols that IsVantageProtocol
                            // rejects, the options keep their defaults.
                            launcherOptions.TargetApplicationPackageFamilyName = message != null ? message.PackageFamilyName : @"E046963F.EvritraCompanion_k1h2ywk1493x8";
                        }
                        // The whole argument string is used as the URI. A malformed one makes the
                        // Uri constructor throw, which the catch below logs; the launch result is
                        // only logged.
                        var isLunch = await Launcher.LaunchUriAsync(new Uri(notificationAction.NotificationArguments), launcherOptions);
                        LogUtil.Logger.Info($@"HandleMessageCenterActionAsync {isLunch}");

                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while HandleMessageCenterActionAsync. ErrMsg: " + e.Message);
            }
        }


        private async Task<Message> GetMessageFromNotificationId(string notificationId)
        {
            Message msg = null;
            try
            {
                // The Guid constructor throws on a malformed or null id. The catch below then logs
                // it, and the method returns null.
                var webMessageId = new Guid(notificationId);

                // it may have IMT (Intent Message Templates) message, here need to check if it is SLRecs message
                if (SLRecsSettingsAgent.GetInstance().IsSLRecsMessage(webMessageId))
                {
                    // Messages flagged by the SLRecs agent are read only from the resource, never
                    // from the repositories.
                    msg = MessageAcquisitionHelper.GetMessageFromResource(webMessageId);
                }
                else
                {
                    msg = await LocalMessageRespository.GetInstance().GetMessageAsync(webMessageId);

                    if (msg == null)
                    {
                        msg = await new CampaignDigestManager().GetMessageAsync(webMessageId);
                    }

                    if (msg == null)
                    {
                        LogUtil.Logger.Info(@"The message is not in local cache. need force initialize. message id : " + notificationId);
                        // After initialization only the local repository is checked again; the
                        // campaign digest is not asked a second time.
                        await MessagingEngine.GetInstance().InitializeAsync(false);
                        msg = await LocalMessageRespository.GetInstance().GetMessageAsync(webMessageId);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while GetMessage. ErrMsg: " + e.Message);
            }

            return msg;
        }
    }
}
