/*
 * Serializes message display through a single background thread fed by a concurrent queue.
 * AddToQueue rejects a message already queued or displaying, records a Queued transaction, wakes
 * the thread and marks the queue as not yet drained. The thread waits between messages for the
 * configured padding, evaluates each message, and hands passing ones to MultiNotificationAgent.
 * Messages that fail are removed from the schedule and reported as metrics. _displayingMsg is
 * shared state read by the duplicate, count and CanDisplay checks from other threads.
 * _displayComplete is set whenever the thread finishes draining, which releases
 * WaitDisplayComplete.
 */
using GenericMessagingAddin.Model;
using GenericMessagingAddin.Services.Evaluation;
using GenericMessagingAddin.Services.Repositories.Config;
using GenericMessagingAddin.Services.Repositories.Transaction;
using GenericMessagingAddin.Shared;
using GenericMessagingAddin.Shared.Telemetry;
using GenericMessagingAddin.Shared.Utilities.Patterns.Ioc;
using GenericMessagingAddin.SLRecs;
using SLRecs;
using Evritra.VantageService.Utilities;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GenericMessagingAddin.Services.Repositories.Schedule;

namespace GenericMessagingAddin.Services.Notify
{
    public class QueueAgent
    {
        private static readonly Lazy<QueueAgent> Instance =
            new Lazy<QueueAgent>(() => new QueueAgent());

        private readonly MultiNotificationAgent _notificationAgent;
        private readonly IMessageTransactionAgent _transactionAgent;
        /// <summary>
        /// FIFO store shared between AddToQueue callers and the display thread.
        /// </summary>
        private readonly ConcurrentQueue<Message> _queue;
        private readonly IMessageEvaluationAgent _evaluationAgent;
        private readonly IMessageScheduleAgent _scheduleAgent;
        private readonly IConfigAgent _configAgent;
        /// <summary>
        /// Signalled by AddToQueue to wake the display thread; as an AutoResetEvent it resets after
        /// releasing that one waiter.
        /// </summary>
        private readonly AutoResetEvent _hasMessage;
        /// <summary>
        /// Starts signalled so WaitDisplayComplete returns immediately before anything is queued;
        /// AddToQueue resets it and the display thread sets it after draining.
        /// </summary>
        private readonly AutoResetEvent _displayComplete;
        private AddinConfiguration _config;
        /// <summary>
        /// The message currently taken off the queue, null between messages; it is written by the
        /// display thread through TryDequeue.
        /// </summary>
        private Message _displayingMsg;

        private QueueAgent()
        {
            var ici = InstanceContainer.GetInstance();
            _queue = new ConcurrentQueue<Message>();
            _notificationAgent = MultiNotificationAgent.GetInstance();
            _transactionAgent = ici.Resolve<IMessageTransactionAgent>();
            _evaluationAgent = ici.Resolve<IMessageEvaluationAgent>();
            _configAgent = ici.Resolve<IConfigAgent>();
            _scheduleAgent = ici.Resolve<IMessageScheduleAgent>();

            // Seeded from the last recorded Displayed transaction so the padding gap also applies
            // across restarts of the agent.
            LastDisplayTime = _transactionAgent.GetLatestDisplayedTime();
            _hasMessage = new AutoResetEvent(false);
            _displayComplete = new AutoResetEvent(true);

            // Background thread, so it does not keep the process alive; it runs for the lifetime
            // of the singleton.
            var thread = new Thread(DisplayThread)
            {
                Name = "MessageDisplayThread",
                IsBackground = true,
            };
            thread.Start();
        }

        public DateTime LastDisplayTime { get; set; }

        public static QueueAgent GetInstance() => Instance.Value;

        /// <summary>
        /// Add the message to queue
        /// </summary>
        /// <param name="message"></param>
        /// <returns>Returns false if the message is already in the queue.</returns>
        public bool AddToQueue(Message message)
        {
            if (message == null)
            {
                return false;
            }

            var isOk = false;

            // Duplicates are matched by MessageEquals, that is the same Id and the same
            // TemplateData, so one Id with different template data is queued again.
            if (!IsMsgQueued(message) && !IsMessageDisplaying(message))
            {
                _queue.Enqueue(message);
                _transactionAgent.RecordTransaction(message.Id, TransactionType.Queued, message.SessionId);
                // Waking the thread and resetting the completion event happen after the enqueue,
                // so a waiter released later has seen this message drained.
                _hasMessage.Set();
                _displayComplete.Reset();
                isOk = true;
            }

            return isOk;
        }

        /// <summary>
        /// Indicate if queue agent can handle new message.
        /// </summary>
        /// <returns></returns>
        public bool CanDisplay()
        {
            // True only when nothing is queued and nothing is being processed, including
            // evaluation and padding delays.
            return _queue.IsEmpty && _displayingMsg == null;
        }

        /// <summary>
        /// Wait until the current queued messages displayed
        /// </summary>
        public void WaitDisplayComplete()
        {
            // AutoResetEvent releases one waiter per Set, so concurrent callers do not all return
            // from the same drain.
            _displayComplete.WaitOne();
            LogUtil.Logger.Info($"Exit WaitDisplayComplete");
        }

        /// <summary>
        /// Get message count in queue and exclude specified id
        /// </summary>
        /// <param name="categoryId"></param>
        /// <param name="msgId"></param>
        /// <returns></returns>
        public int GetCountInQueueAndExcludeId(string categoryId, Guid msgId)
        {
            if (string.IsNullOrEmpty(categoryId))
            {
                return 0;
            }

            // Example: queue A(X), B(X), C(Y) with D(X) displaying; category X excluding B.Id
            // counts A from the queue and D below, giving 2.
            var count = _queue.Count(x => categoryId.Equals(x.Category) && msgId != x.Id);

            if (_displayingMsg != null && categoryId.Equals(_displayingMsg.Category) && _displayingMsg.Id != msgId)
            {
                count++;
            }

            return count;
        }

        public async Task<TimeSpan> GetQueuePaddingTimeSpanAsync()
        {
            // Default of one minute; the configured value uses the d:h:mm:ss form, for example
            // 0:0:01:30 for ninety seconds.
            var toastTimespan = new TimeSpan(0, 0, 1, 0);

            try
            {
                // When no configuration is returned, the initial default is kept.
                _config = await _configAgent.GetConfigurationAsync();
                if ((_config != null) &&
                    !TimeSpan.TryParseExact(_config.Configuration.QueuePaddingTimespan, @"d\:h\:mm\:ss",
                        CultureInfo.InvariantCulture, out toastTimespan))
                {
                    LogUtil.Logger.Info("QueueAgent: QueuePaddingTimespan failed. Will use default padding time -- 1 minute!");
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("QueueAgent: Error while trying to parse QueuePaddingTimespan!. ErrMsg: " + ex.Message);
            }

            return toastTimespan;
        }

        public async Task<TimeSpan> GetScheduleMessagePaddingTimeSpanAsync()
        {
            // Default here is one hour, read in the same d:h:mm:ss format from
            // ScheduleMessagePaddingTimeSpan.
            var toastTimespan = new TimeSpan(0, 1, 0, 0);

            try
            {
                _config = await _configAgent.GetConfigurationAsync();
                if ((_config != null) &&
                    !TimeSpan.TryParseExact(_config.Configuration.ScheduleMessagePaddingTimeSpan, @"d\:h\:mm\:ss",
                        CultureInfo.InvariantCulture, out toastTimespan))
                {
                    LogUtil.Logger.Info(
                        "QueueAgent: GetScheduleMessagePaddingTimeSpanAsync failed. Will use default padding time -- 1 minute!");
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(
                    "QueueAgent: Error while trying to parse GetScheduleMessagePaddingTimeSpanAsync!. ErrMsg: " +
                    ex.Message);
            }

            return toastTimespan;
        }

        private bool IsMsgQueued(Message message)
        {
            var isQueued = _queue.Any(msg => MessageEquals(msg, message));

            LogUtil.Logger.Info($"Msg Is Queued?: {isQueued}");

            return isQueued;
        }

        private bool IsMessageDisplaying(Message message)
        {
            var isDisplaying = MessageEquals(message, _displayingMsg);
            LogUtil.Logger.Info($"Msg Is Displaying?: {isDisplaying}");

            return isDisplaying;
        }

        /// <summary>
        /// Two nulls are equal and one null is unequal; otherwise the Ids must match and
        /// TemplateData is compared ignoring case. A null TemplateData throws, is logged, and
        /// yields false.
        /// </summary>
        private bool MessageEquals(Message message, Message otherMessage)
        {
            try
            {
                if (message == null && otherMessage == null)
                {
                    return true;
                }

                if (message == null || otherMessage == null)
                {
                    return false;
                }

                if (message.Id != otherMessage.Id)
                {
                    return false;
                }

                return message.TemplateData.Equals(otherMessage.TemplateData, StringComparison.InvariantCultureIgnoreCase);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Exception while MessageEquals. ErrMsg: " + ex.Message);
            }

            return false;
        }

        private void SendEvaluateResultMetrics(Message message, MergedEvalResult result)
        {
            if (message == null)
            {
                return;
            }

            // The evaluation reason, description and extra info go into an Evaluating action
            // event; nothing is logged when the factory returns null.
            var evt = EventFactory.CreateMessageActionEvent(message.Association, message.Id.ToString(), message.Title,
                message.SourceType.ToString(), message.SessionId, EventFactory.Constants.ActionType.Evaluating,
                result.Reason.ToString(), result.ReasonDescription, result.ExtraInfo);

            if (evt != null)
            {
                EventLogger.GetInstance().Log(evt);
            }
        }

        private bool HaveEnoughTimeSpan(TimeSpan minGap)
        {
            // Example: with a one-minute gap and the last display 20 seconds ago, the span is
            // 0:00:20, which is not greater, so the caller delays again.
            var span = DateTime.Now - GetInstance().LastDisplayTime;

            return span > minGap;
        }

        private async void DisplayThread()
        {
            // The padding is read once when the thread starts, so later configuration changes do
            // not affect this loop.
            var queueTimespan = await GetQueuePaddingTimeSpanAsync();
            LogUtil.Logger.Info($"Queue padding time calculated: {queueTimespan}");

            // Each wake drains the whole queue; a signal set during draining causes one more pass,
            // which may find the queue already empty.
            while (_hasMessage.WaitOne())
            {
                // Dequeuing straight into _displayingMsg makes the message visible to
                // IsMessageDisplaying and CanDisplay for the whole evaluation and display.
                while (_queue.TryDequeue(out _displayingMsg))
                {
                    if (_displayingMsg != null)
                    {
                        // Fist wait until there's enough span since last displayed message.
                        while (!HaveEnoughTimeSpan(queueTimespan))
                        {
                            await Task.Delay(queueTimespan);
                        }

                        LogUtil.Logger.Info($"Get Message {_displayingMsg.Id}, prepare to display, first Evaluate Message");

                        // RequestRequired must hold "true" or "false"; a message with any other
                        // value is skipped and not displayed.
                        if (!bool.TryParse(_displayingMsg.RequestRequired, out var requestRequired))
                        {
                            LogUtil.Logger.Warn($"Message {_displayingMsg.Id} has an invalid RequestRequired value, will not display it.");
                            _displayingMsg = null;
                            continue;
                        }

                        var evalResult = await _evaluationAgent.EvaluateMessageAsync(_displayingMsg,
                            requestRequired, EvaluteActionType.All);

                        if (evalResult.OverallResult == EvaluationResult.Pass)
                        {

                            LogUtil.Logger.Info($"Message { _displayingMsg.Id} has passed message evaluation... attempting to display");


                            // Display gets a token that cancels after 30 seconds.
                            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                            {
                                await _notificationAgent.DisplayItemAsync(_displayingMsg, cts.Token);
                                // Updated after any display attempt that returns, whatever its
                                // DisplayResult, so the next message is padded from this time.
                                LastDisplayTime = DateTime.Now;
                            }

                        }
                        else
                        {
                            // A failing SLRecs message clears the lifetime manager's pending flag.
                            if (SLRecsSettingsAgent.GetInstance().IsSLRecsMessage(_displayingMsg.Id))
                            {
                                LogUtil.Logger.Info($"SLRecsMessage {_displayingMsg.Id} has failed message evaluation. Set HasSLRecsPopupInQueue to false");
                                AddinLifetimeManager.HasSLRecsPopupInQueue = false;
                            }
                            _scheduleAgent.RemoveFromSchedule(_displayingMsg.Id);

                            SendEvaluateResultMetrics(_displayingMsg, evalResult);

                            LogUtil.Logger.Info($"Message { _displayingMsg.Id} has failed message evaluation, will not display it.");
                        }

                        // Cleared before the padding delay, so during the delay a message with the
                        // same content can be queued again.
                        _displayingMsg = null;

                        // Must wait for the preset pad time span to ensure user could experience a comfortable notification.
                        await Task.Delay(queueTimespan);
                    }
                    else
                    {
                        break;
                    }
                }

                // Signals that the queue was drained, releasing a WaitDisplayComplete caller.
                _displayComplete.Set();
            }
        }
    }
}
