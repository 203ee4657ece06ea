using System;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using GarneVel;
using GenericMessagingAddin.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ToastResult = Evritra.Modern.Notifications.Toast.ModernToast.ToastResult;

namespace GenericMessagingAddin.Shared.Telemetry
{
    /// <summary>One metric: its name and data.</summary>
    public class MetricEvent
    {
        public string EventName { get; set; }
        public JObject Data { get; set; }
    }

    public static class EventFactory
    {
        public static class Constants
        {
            public enum ActionType
            {
                Evaluating,
                AudienceTest,
                Displayed,
                Clicked,
                UserAction_MsgCenter_OpenMessages,
            }
        }

        public static MetricEvent CreateMessageActionEvent(string association, string messageId, string title, string sourceType, string sessionId,
            Constants.ActionType action, string reason = null, string reasonDescription = null, string extraInfo = null)
        {
            return Create("MessageAction", association, messageId, title, sessionId, action.ToString(), sourceType, reason, reasonDescription, extraInfo);
        }

        public static MetricEvent CreateVantageInappMessageActionEvent(string association, string messageId, string title, string sourceType, string sessionId,
            Constants.ActionType action, string category, string initiative, string reason, string reasonDescription, string extraInfo)
        {
            var metric = Create("InappMessageAction", association, messageId, title, sessionId, action.ToString(), sourceType, reason, reasonDescription, extraInfo);
            metric.Data["Category"] = category;
            metric.Data["Initiative"] = initiative;
            return metric;
        }

        public static MetricEvent CreateCriticalPopupClickedEvent(string association, string messageId, string title, string sessionId, string buttonClicked)
        {
            return Create("CriticalPopupClicked", association, messageId, title, sessionId, buttonClicked);
        }

        private static MetricEvent Create(string name, string association, string messageId, string title, string sessionId, string action,
            string sourceType = null, string reason = null, string reasonDescription = null, string extraInfo = null)
        {
            return new MetricEvent
            {
                EventName = name,
                Data = JObject.FromObject(new { Association = association, MessageId = messageId, Title = title, SessionId = sessionId, Action = action, SourceType = sourceType, Reason = reason, ReasonDescription = reasonDescription, ExtraInfo = extraInfo }),
            };
        }
    }

    /// <summary>Hands metrics to the telemetry addin (Vantage.Telemetry / LogEvent) through the service, in the background.</summary>
    public class EventLogger
    {
        private static readonly EventLogger Instance = new EventLogger();

        public static EventLogger GetInstance() => Instance;

        public Task Log(MetricEvent metric)
        {
            return Task.Run(() =>
            {
                try
                {
                    var payload = JsonConvert.SerializeObject(new { AppName = AddinData.AddinName, EventName = metric.EventName, EData = metric.Data.ToString(Formatting.None), EventDate = DateTime.UtcNow.ToString("o") });
                    var reply = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D").MakeRequest(new Request { Contract = "Vantage.Telemetry", Command = "LogEvent", Payload = payload }.ToJson());
                    LogUtil.Logger.Info($"Metric {metric.EventName}: {reply}");
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Warn($"Metric {metric.EventName} not sent: {ex.Message}");
                }
            });
        }
    }

    public class ToastMetricsHelper
    {
        private static readonly ToastMetricsHelper Instance = new ToastMetricsHelper();

        public static ToastMetricsHelper GetInstance() => Instance;

        public void SendMessageDisplayResultMetrics(Message message, ToastResult result, bool fromQueue, bool canPopupAtSameTime)
        {
            var metric = EventFactory.CreateMessageActionEvent(message.Association, message.Id.ToString(), message.Title, message.SourceType.ToString(), message.SessionId,
                EventFactory.Constants.ActionType.Displayed, result?.CompletionReason.ToString());
            metric.Data["FromQueue"] = fromQueue;
            metric.Data["CanPopupAtSameTime"] = canPopupAtSameTime;
            EventLogger.GetInstance().Log(metric);
        }

        public void SendMessageClickedMetrics(Message message, string buttonClicked, string clickedArea, string showLocation)
        {
            var metric = EventFactory.CreateMessageActionEvent(message.Association, message.Id.ToString(), message.Title, message.SourceType.ToString(), message.SessionId,
                EventFactory.Constants.ActionType.Clicked, buttonClicked);
            metric.Data["ClickArea"] = clickedArea;
            metric.Data["ShowLocation"] = showLocation;
            EventLogger.GetInstance().Log(metric);
        }
    }
}
