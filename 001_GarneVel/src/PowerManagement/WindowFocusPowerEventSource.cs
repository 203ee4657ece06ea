/*
 * Turns main-window focus and visibility changes into power-saving requests: deactivation asks to
 * enter and starts a delayed second enter request, and activation cancels that request and asks to
 * exit. Visibility changes and the home page's load add checks for a hidden or inactive window.
 * Initialize reads Application.Current.MainWindow directly, and PowerManager attaches
 * TriggerPowerSaving beforehand so the requests reach it.
 */
using System;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using System.Windows;
using GarneVel.Utilities;

namespace GarneVel.PowerManagement
{
    internal class WindowFocusPowerEventSource : IPowerEventSource
    {
        /// <summary>
        /// Created in Initialize with the value 120000; its callback raises another enter request.
        /// Deactivated runs it and Activated cancels it.
        /// </summary>
        private DebounceAction _secondTimeTrigger;

        private readonly object _lock = new object();

        public Action<bool> TriggerPowerSaving { get; set; }

        public void Initialize()
        {
            Application.Current.MainWindow.Deactivated += MainWindow_Deactivated;
            Application.Current.MainWindow.Activated += MainWindow_Activated;
            Application.Current.MainWindow.IsVisibleChanged += MainWindow_IsVisibleChanged;

            // Removing the handler before adding it keeps a single Loaded subscription if
            // Initialize runs more than once.
            if (App.HomePage != null)
            {
                App.HomePage.Loaded -= HomePage_Loaded;
                App.HomePage.Loaded += HomePage_Loaded;
            }

            _secondTimeTrigger = new DebounceAction(() =>
            {
                LogUtil.Logger.Info($"Second time trigger power saving mode.");
                TriggerPowerSaving?.Invoke(true);
            }, 120000);
        }

        private void MainWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            LogUtil.Logger.Info($"MainWindow_IsVisibleChanged, IsVisible: {Application.Current.MainWindow.IsVisible}, IsActive: {Application.Current.MainWindow.IsActive}, IsLaunchStart: {MainWindow._isLaunchStart}");
            // Once the launch flag is set, hiding the window requests entering; the return skips
            // the second check.
            if (!Application.Current.MainWindow.IsVisible && MainWindow._isLaunchStart)
            {
                LogUtil.Logger.Info("MainWindow is not visible, trigger power saving mode.");
                TriggerPowerSaving?.Invoke(true);
                return;
            }

            // A window that is visible and active after a visibility change is treated as the user
            // having returned, so exit is requested.
            if (Application.Current.MainWindow.IsVisible && Application.Current.MainWindow.IsActive)
            {
                LogUtil.Logger.Info("MainWindow is visible and main window is active(wrong state), trigger exit power saving mode.");
                TriggerPowerSaving?.Invoke(false);
            }
        }

        /// <summary>
        /// Checks twice after the page loads: first after (0*30+10)*1000 = 10000 ms, then after a
        /// further (1*30+10)*1000 = 40000 ms, about 50 s after load in total. Each check that finds
        /// the main window inactive requests entering, and PowerManager's own delay and window
        /// check still decide the result.
        /// </summary>
        private async void HomePage_Loaded(object sender, RoutedEventArgs e)
        {
            int retryTime = 0;
            while (retryTime < 2)
            {
                await Task.Delay((retryTime * 30 + 10) * 1000);
                bool isActive = WindowsApiHelper.IsWindowActive(new System.Windows.Interop.WindowInteropHelper(Application.Current.MainWindow).Handle);
                LogUtil.Logger.Info($"HomePage_Loaded, main window active status: {isActive}, retry time {retryTime}.");
                if (!isActive)
                {
                    TriggerPowerSaving?.Invoke(true);
                }
                retryTime++;
            }
        }

        private void MainWindow_Deactivated(object sender, EventArgs e)
        {
            LogUtil.Logger.Info("MainWindow_Deactivated, trigger power saving mode.");
            TriggerPowerSaving?.Invoke(true);
            // The enter request goes out first, then the second trigger starts. Any attempt that
            // PowerManager drops can be retried by that later callback.
            _secondTimeTrigger.Run();
        }

        private void MainWindow_Activated(object sender, EventArgs e)
        {
            LogUtil.Logger.Info("MainWindow_Activated, trigger exit power saving mode.");
            // The pending second request is cancelled before exit is requested, so it cannot
            // follow the exit.
            _secondTimeTrigger.Cancel();
            TriggerPowerSaving?.Invoke(false);
        }
    }
}
