/*
 * Shows audio notices on one dedicated background STA thread and stacks them, centred, near the
 * bottom of the work area. The single instance creates that thread and its Dispatcher on first use
 * and queues window creation, theme changes and showing onto it. SetupAndShow places each window
 * before showing it, then places it again from its real size once loaded and makes it opaque. The
 * list of visible windows it keeps decides where the next one goes. The last applied theme mode is
 * remembered so new windows start in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using VelleDex.ContractHandlers;

namespace AudioDeviceChangeWindow
{
    public sealed class WindowManager
    {
        /// <summary>
        /// Lazy creates the one instance on first access, safely across threads.
        /// </summary>
        private static readonly Lazy<WindowManager> _instance = new Lazy<WindowManager>(() => new WindowManager());
        public static WindowManager Instance { get { return _instance.Value; } }

        /// <summary>
        /// Raised on the UI thread by ApplyTheme only when the mode changes; exceptions from
        /// handlers are swallowed.
        /// </summary>
        public event Action<bool> darkModeThemeChanged;
        public bool IsDarkMode() { return _isDarkModeValue; }
        /// <summary>
        /// Returns at once; the change is applied later on the UI thread.
        /// </summary>
        public void NotifyThemeChanged(bool isDarkMode)
        {
            EnsureUiDispatcher();
            try
            {
                _uiDispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    ApplyTheme(isDarkMode);
                }));
            }
            catch { }
        }

        // Track current active windows so subsequent ones stack above them
        private readonly List<Window> _activeWindows = new List<Window>();
        private Point? _lastDismissedTopLeft;
        /// <summary>
        /// Gap between stacked windows and between windows and the work-area edges.
        /// </summary>
        private const double Margin = 10;

        /// <summary>
        /// Thread started by EnsureUiDispatcher; every window this class creates lives on it.
        /// </summary>
        private Thread _uiThread;
        private Dispatcher _uiDispatcher;
        private bool _isDarkModeValue = false;
        /// <summary>
        /// Lets the creating thread wait until _uiDispatcher has been captured on the new thread.
        /// </summary>
        private readonly ManualResetEvent _dispatcherReady = new ManualResetEvent(false);

        private WindowManager() { }

        private void EnsureUiDispatcher()
        {
            if (_uiDispatcher != null) return;

            // The thread captures its own Dispatcher, signals, then runs the message loop for the
            // rest of the process.
            _uiThread = new Thread(() =>
            {
                _uiDispatcher = Dispatcher.CurrentDispatcher;
                _dispatcherReady.Set();
                Dispatcher.Run();
            });
            // WPF windows need an STA thread; IsBackground keeps this one from holding the process
            // open.
            _uiThread.SetApartmentState(ApartmentState.STA);
            _uiThread.IsBackground = true;
            _uiThread.Start();
            // Blocks the caller until the new thread has stored its Dispatcher, so the BeginInvoke
            // calls that follow do not see null.
            _dispatcherReady.WaitOne();
        }

        private void ApplyTheme(bool isDarkMode)
        {
            // The same mode as before does nothing, so repeated notices raise no event and touch
            // no window.
            if (_isDarkModeValue == isDarkMode)
                return;

            _isDarkModeValue = isDarkMode;
            try { darkModeThemeChanged?.Invoke(isDarkMode); } catch { }

            // Update all active windows' Theme ViewModels
            foreach (var window in _activeWindows.OfType<AudioDeviceChangeWindow>())
            {
                try
                {
                    // Only AudioDeviceChangeWindow entries have a Theme; OfType skips other
                    // windows in the list.
                    window.Theme.SetDarkMode(isDarkMode);
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns at once. Parsing and showing happen later on the UI thread; a payload that does
        /// not parse shows nothing.
        /// </summary>
        public void ShowAudioDeviceChanged(string payload)
        {
            EnsureUiDispatcher();
            _uiDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                VelleDex.ContractHandlers.IssueNotification notify;
                try { notify = JsonConvert.DeserializeObject<VelleDex.ContractHandlers.IssueNotification>(payload); } catch { return; }
                // Opacity 0 keeps the window unseen until SetupAndShow has placed it, and turning
                // off the default placement lets the stacking placement stand.
                var win = new AudioDeviceChangeWindow(notify) { UseDefaultBottomRightPosition = false, Opacity = 0 };
                // New windows start in the last applied mode.
                try { win.Theme.SetDarkMode(_isDarkModeValue); } catch { }
                SetupAndShow(win);
            }));
        }

        // Blocking variant: queues UI work then blocks the calling thread until the window is hidden or closed,
        // or the payload fails to parse
        public void ShowAudioDeviceChangedAndWait(string payload)
        {
            EnsureUiDispatcher();
            // Set on parse failure, hide or close, whichever comes first; the window's own timer
            // hides it after the pointer stays away, which releases the caller.
            var windowInvisibleEvent = new ManualResetEvent(false);
            _uiDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                VelleDex.ContractHandlers.IssueNotification notify;
                try { notify = JsonConvert.DeserializeObject<VelleDex.ContractHandlers.IssueNotification>(payload); } catch { windowInvisibleEvent.Set(); return; }
                var win = new AudioDeviceChangeWindow(notify) { UseDefaultBottomRightPosition = false, Opacity = 0 };
                try { win.Theme.SetDarkMode(_isDarkModeValue); } catch { }

                // Fires on the automatic hide as well, so waiting ends when the notice disappears,
                // not only when it closes.
                win.IsVisibleChanged += (s, e) =>
                {
                    if (!win.IsVisible)
                    {
                        windowInvisibleEvent.Set();
                    }
                };

                win.Closed += (s, e) =>
                {
                    windowInvisibleEvent.Set();
                };

                SetupAndShow(win);
            }));

            // Block the calling thread until the window is hidden or closed
            windowInvisibleEvent.WaitOne();
        }

        public void Show(Window window)
        {
            if (window == null) return;
            EnsureUiDispatcher();
            // A window created on another thread is queued to that thread; otherwise the work goes
            // to the manager's own thread.
            if (window.Dispatcher != null && window.Dispatcher != _uiDispatcher)
            {
                window.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => SetupAndShow(window)));
                return;
            }
            _uiDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => SetupAndShow(window)));
        }

        private void SetupAndShow(Window w)
        {
            // Re-queues itself onto the window's own thread when called from elsewhere, so the
            // window is touched only on the thread that owns it.
            if (w.Dispatcher != null && !w.Dispatcher.CheckAccess())
            {
                w.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => SetupAndShow(w)));
                return;
            }

            // Manual start location lets the Left and Top set below take effect.
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            // Pre-position to reduce flicker
            PrePositionWindow(w);

            // Loaded runs once the window has a layout; it joins the list, then placement is
            // queued at Background priority so measured sizes are ready.
            w.Loaded += (s, e) =>
            {
                if (!_activeWindows.Contains(w))
                    _activeWindows.Add(w);

                w.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    // If the size is still zero, placement is queued once more at Render priority;
                    // Opacity becomes 1 in both branches, and in this one before the queued call
                    // runs.
                    if (w.ActualWidth <= 0 || w.ActualHeight <= 0)
                    {
                        w.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => PositionWindow(w)));
                    }
                    else
                    {
                        PositionWindow(w);
                    }
                    w.Opacity = 1; // Fade in after positioning is finished
                }));
            };

            // Keeps _activeWindows in step with visibility: a shown window is added once, a hidden
            // one removed.
            w.IsVisibleChanged += (s, e) =>
            {
                if (w.IsVisible)
                {
                    if (!_activeWindows.Contains(w))
                        _activeWindows.Add(w);
                }
                else
                {
                    _lastDismissedTopLeft = new Point(w.Left, w.Top);
                    _activeWindows.Remove(w);
                }
            };
            w.Closed += (s, e) => _activeWindows.Remove(w);

            w.ShowActivated = false; // prefer not to steal focus initially
            w.Topmost = true; // Add Topmost=true to ensure popup windows stay on top

            // Dynamic dispatch so a derived window's own Show() is used
            try { ((dynamic)w).Show(); } catch { w.Show(); }
        }

        /// <summary>
        /// Estimates the window's place before it is shown, when ActualWidth and ActualHeight may
        /// still be zero.
        /// </summary>
        private void PrePositionWindow(Window w)
        {
            if (w == null) return;

            var workArea = SystemParameters.WorkArea;
            // Width falls back from the set Width to the measured width to 320, and height from
            // Height to the measured height to 120.
            double width = !double.IsNaN(w.Width) && w.Width > 0 ? w.Width : w.ActualWidth > 0 ? w.ActualWidth : 320;
            double height = !double.IsNaN(w.Height) && w.Height > 0 ? w.Height : w.ActualHeight > 0 ? w.ActualHeight : 120;

            // The most recently added visible window of this thread is the top of the stack. The
            // new one goes above it, one Margin apart. For example, a notice at Top 910 puts a
            // 120-high one at 780.
            var lastWindow = _activeWindows.Where(x => x != w && x.CheckAccess() && x.IsVisible).LastOrDefault();

            double left;
            double top;

            // CheckAccess in the filter above limits the lookup to windows of this thread, whose
            // Top can be read here without a cross-thread error.
            if (lastWindow != null)
            {
                left = workArea.Left + (workArea.Width - width) / 2;
                double calcTop = lastWindow.Top - height - Margin;
                // Math.Max stops a tall stack at the top margin, so later windows overlap there
                // rather than leaving the screen.
                top = Math.Max(workArea.Top + Margin, calcTop);
            }
            else
            {
                left = workArea.Left + (workArea.Width - width) / 2;
                top = workArea.Bottom - height - Margin;
            }

            // Clamp within screen bounds
            double minLeft = workArea.Left + Margin;
            double maxLeft = workArea.Right - width - Margin;
            // Clamp example: a 1920-wide area and a 320-wide window give left 800, inside the
            // range 10 to 1590.
            left = Math.Min(Math.Max(left, minLeft), maxLeft);

            double minTop = workArea.Top + Margin;
            double maxTop = workArea.Bottom - height - Margin;
            top = Math.Min(Math.Max(top, minTop), maxTop);

            w.Left = left;
            w.Top = top;
        }

        /// <summary>
        /// Same layout as PrePositionWindow but from the measured size, run after layout; a NaN
        /// bound falls back to the edge minus Margin.
        /// </summary>
        private void PositionWindow(Window w)
        {
            if (w == null) return;

            var workArea = SystemParameters.WorkArea;

            var lastWindow = _activeWindows.Where(x => x != w && x.CheckAccess() && x.IsVisible).LastOrDefault();

            double left;
            double top;

            if (lastWindow != null)
            {
                left = workArea.Left + (workArea.Width - w.ActualWidth) / 2;
                double calcTop = lastWindow.Top - w.ActualHeight - Margin;
                top = Math.Max(workArea.Top + Margin, calcTop);
            }
            else
            {
                left = workArea.Left + (workArea.Width - w.ActualWidth) / 2;
                top = workArea.Bottom - w.ActualHeight - Margin;
            }

            // Clamp within screen bounds
            double minLeft = workArea.Left + Margin;
            double maxLeft = workArea.Right - w.ActualWidth - Margin;
            if (double.IsNaN(maxLeft))
            {
                maxLeft = workArea.Right - Margin;
            }
            left = Math.Min(Math.Max(left, minLeft), maxLeft);
            w.Left = left;

            double minTop = workArea.Top + Margin;
            double maxTop = workArea.Bottom - w.ActualHeight - Margin;
            if (double.IsNaN(maxTop))
            {
                maxTop = workArea.Bottom - Margin;
            }
            top = Math.Min(Math.Max(top, minTop), maxTop);
            w.Top = top;
        }
    }
}
