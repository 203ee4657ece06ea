using System;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Modern.Notifications.Toast.Templates;
using Windows.UI.Notifications;

namespace Evritra.Modern.Notifications.Toast.Templates
{
    /// <summary>A toast given as its whole XML.</summary>
    public class CustomToastXmlTemplate
    {
        public CustomToastXmlTemplate(System.Xml.XmlDocument xml)
        {
            Xml = xml;
        }

        public System.Xml.XmlDocument Xml { get; }
    }
}

namespace Evritra.Modern.Notifications.Toast
{
    /// <summary>
    /// Shows one toast through the system's toast notifier and completes with what became of it: activated (with
    /// its arguments), dismissed by the user, timed out (left the screen unanswered) or failed.
    /// </summary>
    public class ModernToast
    {
        private readonly CustomToastXmlTemplate _template;
        private readonly ToastConfiguration _configuration;
        private ToastNotifier _notifier;
        private ToastNotification _toast;

        public ModernToast(CustomToastXmlTemplate template, ToastConfiguration configuration)
        {
            _template = template;
            _configuration = configuration;
        }

        /// <summary>Raised just before the toast is handed to the system.</summary>
        public event Action PreDisplayEventHandler;

        public async Task<ToastResult> ShowAsync(CancellationToken cancellationToken)
        {
            var xml = new Windows.Data.Xml.Dom.XmlDocument();
            xml.LoadXml(_template.Xml.OuterXml);
            _toast = new ToastNotification(xml) { ExpirationTime = _configuration.ExpiresOn };
            var completion = new TaskCompletionSource<ToastResult>();
            _toast.Activated += (sender, args) => completion.TrySetResult(new ToastResult(ToastResult.ToastCompleteReason.UserActivated, (args as ToastActivatedEventArgs)?.Arguments));
            _toast.Dismissed += (sender, args) => completion.TrySetResult(new ToastResult(
                args.Reason == ToastDismissalReason.UserCanceled ? ToastResult.ToastCompleteReason.UserDismissed : ToastResult.ToastCompleteReason.TimedOut, null));
            _toast.Failed += (sender, args) => completion.TrySetResult(new ToastResult(ToastResult.ToastCompleteReason.Faulted, args.ErrorCode?.Message));
            PreDisplayEventHandler?.Invoke();
            _notifier = ToastNotificationManager.CreateToastNotifier(_configuration.AppUserModelId);
            _notifier.Show(_toast);
            using (cancellationToken.Register(() => completion.TrySetCanceled()))
            {
                return await completion.Task;
            }
        }

        public void Hide()
        {
            if (_toast != null)
            {
                _notifier?.Hide(_toast);
            }
        }

        public class ToastConfiguration
        {
            public ToastConfiguration(string appUserModelId, DateTimeOffset expiresOn)
            {
                AppUserModelId = appUserModelId;
                ExpiresOn = expiresOn;
            }

            public string AppUserModelId { get; }
            public DateTimeOffset ExpiresOn { get; }
        }

        public class ToastResult
        {
            public enum ToastCompleteReason
            {
                UserActivated,
                UserDismissed,
                TimedOut,
                Faulted,
            }

            public ToastResult(ToastCompleteReason completionReason, string resultArguments)
            {
                CompletionReason = completionReason;
                ResultArguments = resultArguments;
            }

            public ToastCompleteReason CompletionReason { get; }
            public string ResultArguments { get; }
        }
    }
}
