/*
 * Gives the shell control over the main window. Each action method queues its work through
 * VantageUiDispatcher.Run, re-reads Application.Current.MainWindow inside that work and casts it
 * with "as" to MainWindow. It then calls into the window inside a try/catch that logs failures
 * through LogUtil and does not rethrow. A missing or differently typed window gives a null cast,
 * and the resulting NullReferenceException ends up as a log entry.
 */
using System;
using System.Windows;
using ElbeVo.Interfaces.Interfaces.ShellInterfaces;
using GarneVel.Dependency;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace GarneVel.Services
{
    public class MainWindowService : IMainWindowService
    {
        public void Initialize()
        {
            
        }

        /// <summary>
        /// Returned as the base Window type without a cast, so this works even when the main window
        /// is not a MainWindow.
        /// </summary>
        public Window MainWindow => Application.Current.MainWindow;
        public void SetKillWebViewIntercept(bool isIntercept)
        {
            // Passing true does nothing; only false leads to StartToKillWebViewAction being
            // called.
            if (isIntercept) { return; }
            VantageUiDispatcher.Run(() => {
                var mainWindow = Application.Current.MainWindow as MainWindow;
                try
                {
                    mainWindow.StartToKillWebViewAction();
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"SetKillWebViewIntercept Exception: {ex}");
                }
            });
        }

        public void SetTitleBar(UIElement contentControl)
        {
            VantageUiDispatcher.Run(() => {
                var mainWindow = Application.Current.MainWindow as MainWindow;
                try
                {
                    // A null argument leaves the current title content in place. Clearing before
                    // adding leaves titleArea holding only the new element.
                    if (contentControl != null)
                    {
                        var titleArea = mainWindow.titleArea;
                        titleArea.Children.Clear();
                        titleArea.Children.Add(contentControl);
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"SetTitleBar Exception: {ex}");
                }
            });
        }

        public void SetWindowState(WindowState windowState)
        {
            VantageUiDispatcher.Run(() => {
                var mainWindow = Application.Current.MainWindow as MainWindow;
                try
                {
                    mainWindow.WindowState = windowState;
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"SetWindowState Exception: {ex}");
                }
            });
        }

        public void Show()
        {
            VantageUiDispatcher.Run(() => {
                var mainWindow = Application.Current.MainWindow as MainWindow;
                try
                {
                    mainWindow.OpenWndFromNotifyIcon();
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Show OpenWndFromNotifyIcon Exception: {ex}");
                }
            });
            
        }

        public void UpdateAddin()
        {
            VantageUiDispatcher.Run(() => {
                var mainWindow = Application.Current.MainWindow as MainWindow;
                try
                {
                    mainWindow.UpdateAddin();
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"UpdateAddin Exception: {ex}");
                }
            });
        }
    }
}
