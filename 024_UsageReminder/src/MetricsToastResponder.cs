/*
 * Shows two metrics opt-in toasts when the daily timeout fires. The Vantage metrics toast is
 * always attempted; the device metrics toast is attempted only when DeviceMetricsAgent reports
 * support. Each toast is a Notification carrying just an id. NotificationResponderAgent compares
 * replies against those same ids to decide which opt-in handler runs.
 */
using System.Threading.Tasks;
using LogLevel = Evritra.VantageService.Utilities.LogUtil.Logger.Level;
using Evritra.VantageService.Utilities.LogUtil;

using UsageReminder.Model;
using System;
using Evritra.Modern.Utilities.Services;
using UsageReminder.Utilities;

namespace UsageReminder
{
    public class MetricsToastResponder
    {
        private readonly string RequestComponent = "EvritraCompanionAppPlugin";

        /// <summary>
        /// Public so NotificationResponderAgent can compare incoming notification ids with them;
        /// that comparison ignores case.
        /// </summary>
        public static string VantageMetricsToastMsgId = "3E18AB9F-EE0A-444F-AAF1-3F1345BE5FC1";
        public static string DeviceMetricsToastMsgId = "14FC87F9-2D78-428E-8B25-302B40E5F40A";

        /// <summary>
        /// Triggers this event whenever daily timeout is detected
        /// </summary>
        public async Task RespondToDailyEventAsync()
        {
            // The two toasts are shown in sequence, and the device toast is tried whatever the
            // first call returned.
            await ShowVantageMetricsToastAsync();

            await ShowDeviceMetricsToastAsync();
        }

        private async Task<bool> ShowVantageMetricsToastAsync()
        {
            // provide id: Vantage metrics
            return await ShowToastMessageAsync(VantageMetricsToastMsgId);
        }

        private async Task<bool> ShowDeviceMetricsToastAsync()
        {
            // provide id: Device metrics
            DeviceMetricsAgent deviceMetricsAgent = new DeviceMetricsAgent();
            // The support check is awaited before anything is sent; an unsupported system logs and
            // returns false without sending.
            if (await deviceMetricsAgent.IsDeviceMetricsSupported())
            {
                Logger.Log(LogLevel.Info, $"ShowDeviceMetricsToastAsync: Device metrics is supported for this system. Try to show device metrics toast message." );

                return await ShowToastMessageAsync(DeviceMetricsToastMsgId);
            }
            else
            {
                Logger.Log(LogLevel.Info, $"ShowDeviceMetricsToastAsync: Device metrics is not supported for this system.");
                return false;
            }
        }

        private async Task<bool> ShowToastMessageAsync(string msgId)
        {
            try
            {
                // SendNotification is called synchronously. Its result is returned as is, so a
                // false send result returns here and never reaches the failure log below.
                bool isSent = ToastMessageSender.SendNotification(new Notification()
                {
                    Id = msgId
                });
                return isSent;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, $"Exception while {nameof(ShowToastMessageAsync)}({msgId}). ErrMsg: {ex.Message}");
            }

            // Reached only after an exception, which has been logged and is turned into false
            // instead of propagating to the daily handler.
            Logger.Log(LogLevel.Info, $"{nameof(ShowToastMessageAsync)}: failed.");

            return false;
        }

    }
}
