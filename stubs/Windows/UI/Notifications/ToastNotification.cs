// Stand-in for WinRT Windows.UI.Notifications: a toast, shown by writing it to the toast folder (see ToastFolder).
using System;
using Windows.Data.Xml.Dom;
using Windows.Foundation;

namespace Windows.UI.Notifications
{
    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content ?? throw new ArgumentNullException(nameof(content));
        }

        public XmlDocument Content { get; }

        public string Tag { get; set; }

        public string Group { get; set; }

        public DateTimeOffset? ExpirationTime { get; set; }

        internal string Id { get; set; }

        public event TypedEventHandler<ToastNotification, object> Activated;

        public event TypedEventHandler<ToastNotification, ToastDismissedEventArgs> Dismissed;

        public event TypedEventHandler<ToastNotification, ToastFailedEventArgs> Failed;

        internal void RaiseActivated(string arguments) => Activated?.Invoke(this, new ToastActivatedEventArgs(arguments));

        internal void RaiseDismissed(ToastDismissalReason reason) => Dismissed?.Invoke(this, new ToastDismissedEventArgs(reason));

        internal void RaiseFailed(Exception error) => Failed?.Invoke(this, new ToastFailedEventArgs(error));
    }
}
