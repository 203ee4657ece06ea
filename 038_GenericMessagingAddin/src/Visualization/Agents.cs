using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Evritra.Modern.Notifications.Toast;
using Evritra.Modern.Notifications.Toast.Templates;
using Evritra.VantageService.Utilities;
using GenericMessagingAddin.Model;
using GenericMessagingAddin.Services.NotificationCenter;
using ToastResult = Evritra.Modern.Notifications.Toast.ModernToast.ToastResult;

namespace GenericMessagingAddin.Visualization.WindowsNotifications
{
    /// <summary>Shows a queued message as a toast and waits for its outcome; a toast not seen in time goes to the notification center.</summary>
    public class WindowsNotificationAgent
    {
        private static readonly Lazy<WindowsNotificationAgent> Instance = new Lazy<WindowsNotificationAgent>(() => new WindowsNotificationAgent());

        public static WindowsNotificationAgent GetInstance() => Instance.Value;

        public async Task<DisplayResult> DisplayMessageAsync(Message message, CancellationToken cancelToken)
        {
            var xml = new XmlDocument();
            xml.LoadXml(message.TemplateData);
            var toast = new ModernToast(new CustomToastXmlTemplate(xml), new ModernToast.ToastConfiguration(message.AppUserModelId, DateTimeOffset.Now.AddDays(1)));
            var result = await toast.ShowAsync(cancelToken);
            LogUtil.Logger.Info($"Queued message {message.Id} shown: {result?.CompletionReason}");
            switch (result?.CompletionReason)
            {
                case ToastResult.ToastCompleteReason.UserActivated:
                    return DisplayResult.DisplayedAndClicked;
                case ToastResult.ToastCompleteReason.UserDismissed:
                    return DisplayResult.DisplayedAndDismissed;
                case ToastResult.ToastCompleteReason.TimedOut:
                    NotificationCenterAgent.GetInstance().AddNotification(message, result.CompletionReason.ToString());
                    return DisplayResult.Displayed;
                default:
                    return DisplayResult.Error;
            }
        }
    }
}

namespace GenericMessagingAddin.Visualization.Popup
{
    using Evritra.Messaging.Desktop.Agent.Model;
    using Evritra.Messaging.Desktop.Agent.Services;
    using Newtonsoft.Json;

    /// <summary>
    /// Shows a desktop message (its TemplateData is the desktop message as JSON) through the desktop agent's queue,
    /// which the message window pulls from, and waits for the user's choice.
    /// </summary>
    public class DesktopPopupAgent
    {
        private static readonly Lazy<DesktopPopupAgent> Instance = new Lazy<DesktopPopupAgent>(() => new DesktopPopupAgent());

        public static DesktopPopupAgent GetInstance() => Instance.Value;

        public async Task<DisplayResult> DisplayMessageAsync(Message message, CancellationToken cancelToken)
        {
            var desktopMessage = JsonConvert.DeserializeObject<DesktopMessage>(message.TemplateData);
            desktopMessage.Id = message.Id;
            desktopMessage.SessionId = message.SessionId;
            desktopMessage.AppId = message.Association;
            var result = await MessageManager.GetInstance().DisplayMessageAsync(desktopMessage, cancelToken, Evritra.Messaging.Desktop.Agent.Constants.MessageDisplayView.WindowType);
            LogUtil.Logger.Info($"Desktop message {message.Id}: {result?.DesktopDisplayResult}");
            switch (result?.DesktopDisplayResult)
            {
                case DesktopDisplayResult.Displayed:
                    return DisplayResult.Displayed;
                case DesktopDisplayResult.DisplayedAndClicked:
                    return DisplayResult.DisplayedAndClicked;
                case DesktopDisplayResult.DisplayedAndDismissed:
                    return DisplayResult.DisplayedAndDismissed;
                default:
                    return DisplayResult.Error;
            }
        }
    }
}
