using System;
using System.Threading;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Newtonsoft.Json.Linq;
using UsageReminder;

namespace UsageReminderRun
{
    /// <summary>
    /// UsageReminderRun daily: the daily reminder run and the metrics-consent run; their toasts are queued to the
    /// messaging addin through the service. UsageReminderRun click &lt;notification id&gt; &lt;arguments&gt;: a toast click as the
    /// messaging addin hands it on (the event EvritraCompanionAppPlugin_MessagingNotification).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            AddinEnvironment.Setup("UsageReminder");
            if (args.Length == 1 && args[0] == "daily")
            {
                new UsageReminderRequestResponder().RespondToDailyEventAsync().Wait();
                new MetricsToastResponder().RespondToDailyEventAsync().Wait();
                // The reminder run queues its toasts in the background, one second apart.
                Thread.Sleep(5000);
                return 0;
            }

            if (args.Length == 3 && args[0] == "click")
            {
                var action = new JObject { ["NotificationID"] = args[1], ["NotificationArguments"] = args[2], ["PluginName"] = "EvritraCompanionAppPlugin" };
                new NotificationResponderAgent().HandleNotificationAsync(new Event { Name = "EvritraCompanionAppPlugin_MessagingNotification", EventArgs = action.ToString() }).Wait();
                return 0;
            }

            Console.Error.WriteLine("usage: UsageReminderRun daily | click <notification id> <arguments>");
            return 1;
        }
    }
}
