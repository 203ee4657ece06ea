/*
 * Final pairing window with a paired or unpaired title that closes itself after 60 seconds.
 * Hovering the mouse over the window pauses that countdown. Each close path reports its own
 * telemetry click code: 1 for Done, 2 for settings and 9 for auto-close. The Closed handler then
 * sends TapToPairClose whichever path closed the window.
 */
using Evritra.VantageService.Utilities.LogUtil;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using TapToPairNotice.Helper;

namespace TapToPairNotice.Views
{
    /// <summary>
    /// EnjoyWindow.xaml 的交互逻辑
    /// </summary>
    public partial class EnjoyWindow : Window
    {
        public static double DesignWidth = 542;
        TimeoutTask AutoShutdown60;
        public EnjoyWindow(bool Paired)
        {
            InitializeComponent();
            EnavleCheckBox.IsChecked = true;
            // For Paired true the text comes from key "EnjoyWindow.Title", and for false from
            // "EnjoyWindow.UnpairedTitle". The same string is set as the window title and in the
            // heading block.
            Title = TitleTextBlock.Text = Paired ? LanguageManager.Instance[nameof(EnjoyWindow) + '.' + "Title"] : LanguageManager.Instance[nameof(EnjoyWindow) + '.' + "UnpairedTitle"];
            // When the timeout fires, it reports click code 9 and closes the window, which in turn
            // triggers the Closed handler's TapToPairClose.
            AutoShutdown60 = new TimeoutTask(TimeSpan.FromSeconds(60), () =>
            {
                EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
                {
                    {"Features.HardwareSettings.TaptopairOOBEGuildTapFinishClick", 9}
                });
                Logger.Info("EnjoyWindow Auto Shutdown EnavleCheckBox: " + EnavleCheckBox.IsChecked.Value);
                Close();
            });
            this.Loaded += (s, e) =>
            {
                EventBus.Instance.TelemetryLoggerReport("Show", new Dictionary<string, object>
                {
                    {"Features.HardwareSettings.TaptopairOOBEGuildTapfinish", 1}
                });
                // Starting the timer on Loaded rather than in the constructor makes the 60 seconds
                // count from when the window is shown.
                AutoShutdown60.Start();
            };
            // Closed runs once for every way the window closes, so TapToPairClose follows the
            // button-specific messages too.
            this.Closed += (e, send) =>
            {
                Task.Run(() =>
                {
                    PipeSend.TapToPairClose();
                });

            };

        }

        private void DeviceSettings(object sender, RoutedEventArgs e)
        {
            Task.Run(() =>
            {
                EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
                {
                    {"Features.HardwareSettings.TaptopairOOBEGuildTapFinishClick", 2}
                });
                // This runs on a different task from the Closed handler's TapToPairClose, so the
                // two pipe messages have no fixed order.
                PipeSend.EnjoyWindowshareSetting();
            });
            Close();
        }
        private void Done(object sender, RoutedEventArgs e)
        {
            Task.Run(() =>
            {
                EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
                {
                    {"Features.HardwareSettings.TaptopairOOBEGuildTapFinishClick", 1}
                });
                PipeSend.EnjoyWindowDone();
            });
            Close();
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox chk)
            {
                // IsChecked is read here on the UI thread, because the background task cannot
                // touch the WPF control. Telemetry gets 1 for checked and 0 otherwise.
                bool? isChecked = chk.IsChecked;
                Task.Run(() =>
                {
                    EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
                    {
                        {"Features.HardwareSettings.TaptopairOOBEGuildTapFinishenablecheckbox", isChecked==true?1:0}
                    });
                    PipeSend.EnjoyWindowEnableTapToPair(isChecked.Value);
                });
            }
        }
        private void Window_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Pausing while the pointer is inside keeps the window open while the user reads it.
            AutoShutdown60.Pause();
        }
        private void Window_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Leaving the window resumes the paused countdown.
            AutoShutdown60.Resume();
        }
    }
}
