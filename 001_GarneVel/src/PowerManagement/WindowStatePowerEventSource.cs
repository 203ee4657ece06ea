/*
 * Requests power saving each time the main window becomes minimized. Restoring or maximizing
 * raises nothing, so exit only comes from other sources, such as activation in the focus-based
 * source.
 */
using System;
using Evritra.VantageService.Utilities;
using System.Windows;

namespace GarneVel.PowerManagement
{
    internal class WindowStatePowerEventSource : IPowerEventSource
    {
        public Action<bool> TriggerPowerSaving { get; set; }

        public void Initialize()
        {
            // Reads Application.Current.MainWindow directly; if that throws, PowerManager logs the
            // error and continues without this source.
            Application.Current.MainWindow.StateChanged += MainWindow_StateChanged;
        }

        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
            {
                // only trigger power saving when minimized
                LogUtil.Logger.Info($"MainWindow is minimized, enter power saving mode");
                TriggerPowerSaving?.Invoke(true);
            }
        }
    }
}
