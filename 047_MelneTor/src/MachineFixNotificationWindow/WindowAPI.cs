using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Threading;
using TorneRen;

namespace MachineFixNotificationWindow
{
    /// <summary>
    /// CalmeZo's entry to the notification window: the window lives on a UI thread of its own; an issue is added to
    /// its page and shown, and the caller waits until the user closes or hides the window.
    /// </summary>
    public static class WindowAPI
    {
        private static readonly object Sync = new object();

        private static Dispatcher _dispatcher;

        public static void InitWindow()
        {
            lock (Sync)
            {
                if (_dispatcher != null)
                {
                    return;
                }

                var ready = new ManualResetEvent(false);
                Exception failure = null;
                var thread = new Thread(() =>
                {
                    try
                    {
                        OpenWindow();
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                    }

                    ready.Set();
                    if (failure == null)
                    {
                        Dispatcher.Run();
                    }
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                ready.WaitOne();
                if (failure != null)
                {
                    // The caller learns why the window did not open (its UI thread has ended).
                    ExceptionDispatchInfo.Capture(failure).Throw();
                }
            }
        }

        private static void OpenWindow()
        {
            NotificationWindow.GetInstance().EnsureInitialized();
            _dispatcher = Dispatcher.CurrentDispatcher;
        }

        public static void NotifyUIThemeChange(bool isDark) => OnWindow(window => window.UpdateThemeBackground(isDark));

        public static void NotificationIssueAndWait(string issueJson)
        {
            var closed = new ManualResetEvent(false);
            OnWindow(window =>
            {
                _ = window.AddOrUpdateIssueAsync(issueJson);
                window.IsVisibleChanged += (s, e) =>
                {
                    if (!window.IsVisible)
                    {
                        closed.Set();
                    }
                };
                window.Closed += (s, e) => closed.Set();
                window.Show();
                WebMessageHandler._isShow = true;
            });
            closed.WaitOne();
        }

        public static void HideWindowAndClearIssues() => OnWindow(window =>
        {
            window.ClearAllIssues();
            window.Hide();
            WebMessageHandler._isShow = false;
        });

        private static void OnWindow(Action<NotificationWindow> action)
        {
            InitWindow();
            _dispatcher.Invoke(() => action(NotificationWindow.GetInstance()));
        }
    }
}
