/*
 * Routes one message to a display channel and records the outcome as transactions.
 * DisplayItemAsync first refuses CMS messages while the network agent reports no Internet.
 * Otherwise it removes the message from both schedules and picks a channel from MessageType: the
 * Windows toast agent, or the desktop popup agent for desktop and SLRecs messages. SLRecs
 * variation templates also extend the addin keep-alive time during display and expose a
 * UI-displayed flag to SLRecsRequestResponder. Whatever happens inside the try block, the finally
 * block maps the DisplayResult to transaction records and clears that flag.
 */
using GenericMessagingAddin.Model;
using GenericMessagingAddin.Services.Network;
using GenericMessagingAddin.Services.Repositories.Schedule;
using GenericMessagingAddin.Services.Repositories.Transaction;
using GenericMessagingAddin.Shared;
using GenericMessagingAddin.Shared.Utilities.Patterns.Ioc;
using GenericMessagingAddin.SLRecs;
using GenericMessagingAddin.Utilities;
using GenericMessagingAddin.Visualization.Popup;
using GenericMessagingAddin.Visualization.WindowsNotifications;
using Evritra.VantageService.Utilities;
using SLRecs;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GenericMessagingAddin.Services.Notify
{
    /// <summary>
    ///     Class to provide agent functionality not associated with a single visualization agent
    /// </summary>
    public class MultiNotificationAgent
    {
        /// <summary>
        /// Lazy singleton, so the dependencies are first resolved when GetInstance is first called.
        /// </summary>
        private static readonly Lazy<MultiNotificationAgent> Instance =
            new Lazy<MultiNotificationAgent>(() => new MultiNotificationAgent());

        private readonly WindowsNotificationAgent _windowsNotificationAgent;
        private readonly IMessageTransactionAgent _transactionAgent;
        private readonly IMessageScheduleAgent _scheduleAgent;
        private readonly INoRequestedMessageScheduleAgent _noRequestedMessageScheduleAgent;
        private readonly INetworkAgent _networkAgent;
        private readonly DesktopPopupAgent _desktopPopupAgent; //Adding desktop popup agent reference

        /// <summary>
        /// Holds true only while an SLRecs variation popup is being awaited, and is returned to the
        /// responder through GetUiDisplayedStatus; the finally block of DisplayItemAsync sets it
        /// back to false.
        /// </summary>
        private bool? _isUiDisplayed = false;

        private MultiNotificationAgent()
        {
            // The container must already hold registrations for the transaction and both schedule
            // interfaces by the time the singleton is first created.
            var ici = InstanceContainer.GetInstance();
            _desktopPopupAgent = DesktopPopupAgent.GetInstance();
            _windowsNotificationAgent = WindowsNotificationAgent.GetInstance();
            _transactionAgent = ici.Resolve<IMessageTransactionAgent>();
            _scheduleAgent = ici.Resolve<IMessageScheduleAgent>();
            _noRequestedMessageScheduleAgent = ici.Resolve<INoRequestedMessageScheduleAgent>();

            _networkAgent = new NetworkAgent();
        }

        public static MultiNotificationAgent GetInstance() => Instance.Value;

        public async Task<DisplayResult> DisplayItemAsync(Message message, CancellationToken cancelToken)
        {
            var result = DisplayResult.Unknown;

            // A null message or Id returns Unknown before the try block, so no transaction of any
            // kind is recorded for it.
            if (message?.Id == null)
            {
                LogUtil.Logger.Error($"DisplayItemAsync: Unable to get ID as message or message information is null");
                return result;
            }

            var id = message.Id;

            try
            {
                var isNetworkAvailable = _networkAgent.IsInternetAvailable();
                // A message counts as CMS when its Id appears in the engine's CMS list or the
                // engine flags CMS mode; either case is refused only when Internet is unavailable.
                if ((MessagingEngine.GetInstance().CmsMessagesList?.Where(x => x.Id == message.Id)
                     .Any() == true || MessagingEngine.GetInstance().IsCmsMessage) && !isNetworkAvailable)
                {
                    result = DisplayResult.Error;
                    LogUtil.Logger.Error(
                        $"DisplayItemAsync: Message is a CMS message and no Internet is available." +
                        $"Skipping displaying of message");
                    // SLRecs messages additionally report the failure to the companion responder;
                    // an exception there is only logged, so the result stays Error.
                    if (SLRecsSettingsAgent.GetInstance().IsSLRecsMessage(id))
                    {
                        try
                        {
                            var responder = new SLRecsNotificationResponder();
                            responder.ReceiveNotification("UIDisplayError", "uidisplayerror");
                        }
                        catch (Exception e)
                        {
                            LogUtil.Logger.Error("Exception while sending UI error status to companion app plugin. ErrMsg:" + e.Message);
                        }
                    }
                    // Returning from inside the try block still runs the finally block, which
                    // records an Error transaction for this id.
                    return result;
                }

                // Either directly displayed or has a scheduled time, no scheduled retry necessary here.
                _scheduleAgent.RemoveFromSchedule(id);
                _noRequestedMessageScheduleAgent.RemoveFromSchedule(id);

                // The type comparisons ignore case; a null MessageType throws here, and the catch
                // block turns that into an Error result.
                if (message.MessageType.Equals("WindowsToastMessage", StringComparison.InvariantCultureIgnoreCase))
                {
                    ToastTemplateDataHelper.EnhanceTemplateArguments(message, null);

                    result = await _windowsNotificationAgent.DisplayMessageAsync(message, cancelToken);
                }
                else if (message.MessageType.Equals("DesktopMessage", StringComparison.InvariantCultureIgnoreCase) ||
                         message.MessageType.Equals("SLRecsMessage", StringComparison.InvariantCultureIgnoreCase))
                {
                    //Check conditions for message if it is SLRecsMessage then call this agent
                    if (message.TemplateName.ToLowerInvariant().Contains("slrecsvariation"))
                    {
                        // Subscribing lets the responder query GetUiDisplayedStatus, which reports
                        // true from the next line until the finally block resets it.
                        SLRecsRequestResponder.GetInstance().UIDispayedHandle += GetUiDisplayedStatus;
                        _isUiDisplayed = true;
                        LogUtil.Logger.Info("MultiNotificationAgent: Desktop popup in queue: Set HasSLRecsPopupInQueue to true.");
                        //Call KeepAwakeManager so that it extend addin life time to show popup.
                        KeepAliveManager.GetInstance().SetKeepAliveTime(Shared.KeepAliveManager.SLRecsKeepAliveMinutes, false);

                        // The keep-alive time is raised before awaiting the popup so the addin
                        // stays alive while it is shown, then lowered to the minimum once the
                        // popup returns.
                        result = await _desktopPopupAgent.DisplayMessageAsync(message, cancelToken);

                        KeepAliveManager.GetInstance().SetKeepAliveTime(Shared.KeepAliveManager.MinKeepAliveMinutes, true);

                        //Call Addin lifetime manager to stop timer that started while extending life time.
                        AddinLifetimeManager.GetInstance().StopTimer();
                    }
                    else
                    {
                        // Flags the lifetime manager that a regular desktop popup is pending
                        // before handing it to the popup agent.
                        AddinLifetimeManager.HasDesktopPopupInQueue = true;
                        LogUtil.Logger.Info("MultiNotificationAgent: Desktop popup in queue: Set HasDesktopPopupInQueue to true.");
                        result = await _desktopPopupAgent.DisplayMessageAsync(message, cancelToken);
                    }
                }
                else
                {
                    LogUtil.Logger.Error($"Failed to display message: {message.Id} since unsupported message type: {message.MessageType}");
                    result = DisplayResult.Error;
                }
            }
            catch (Exception e)
            {
                result = DisplayResult.Error;
                LogUtil.Logger.Error($"MultiNotifyAgent: Exception displaying notification {message.Id}. ErrMsg:{e.Message}");
            }
            finally
            {
                // Error, Displayed, DisplayedAndClicked and DisplayedAndDismissed produce
                // transactions; Unknown and any other value record nothing.
                switch (result)
                {
                    case DisplayResult.Error:
                        _transactionAgent.RecordTransaction(id, TransactionType.Error, message.SessionId);
                        break;
                    case DisplayResult.Displayed:
                        _transactionAgent.RecordTransaction(id, TransactionType.Displayed, message.SessionId);
                        break;
                    case DisplayResult.DisplayedAndClicked:
                        _transactionAgent.RecordTransaction(id, TransactionType.Displayed, message.SessionId);
                        // Clicked is added only when no Clicked record already exists for this id
                        // and session, so repeated displays keep a single click entry.
                        if (!_transactionAgent.GetHistory(message.Id, TransactionType.Clicked, message.SessionId)
                            .Any())
                        {
                            _transactionAgent.RecordTransaction(id, TransactionType.Clicked, message.SessionId);
                        }

                        break;
                    case DisplayResult.DisplayedAndDismissed:
                        _transactionAgent.RecordTransaction(id, TransactionType.Displayed, message.SessionId);
                        _transactionAgent.RecordTransaction(id, TransactionType.Closed, message.SessionId);
                        break;
                }

                _isUiDisplayed = false;
            }
            return result;
        }

        /// <summary>
        /// Callback handed to SLRecsRequestResponder; it reads the flag at call time rather than
        /// capturing a value.
        /// </summary>
        private bool? GetUiDisplayedStatus()
        {
            return _isUiDisplayed;
        }
    }
}
