/*
 * Creates a zero-size HwndSource window whose hook receives WM_SETTINGCHANGE, and on each such
 * message it reapplies the theme and reloads the language strings. It also starts a background
 * task that waits on registry change notifications for the current user's Accessibility key and
 * reports text scale changes. The static Instance is built when the type is first used, so the
 * window and the watcher start then, on the calling thread and a pool thread. TextScaleChanged is
 * raised through the Application dispatcher. Dispose removes the hook and destroys the window.
 */
using Evritra.VantageService.Utilities;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Threading;
using System.Threading.Tasks;

namespace TapToPairNotice.Helper
{
    public class ThemeChangeListener : IDisposable
    {
        // Event: notifies the current system text scale when it changes
        public event Action<double> TextScaleChanged;

        // Single Instance
        public static ThemeChangeListener Instance { get; } = new ThemeChangeListener();

        /// <summary>
        /// Kept so that Dispose can remove the hook and destroy the window.
        /// </summary>
        private readonly HwndSource _hwndSource;
        /// <summary>
        /// Its token ends the watcher loop. The loop checks it once each time a registry
        /// notification returns.
        /// </summary>
        private CancellationTokenSource _cts;

        private const int WM_SETTINGCHANGE = 0x001A;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegNotifyChangeKeyValue(
            IntPtr hKey,
            bool watchSubtree,
            RegChangeNotifyFilter notifyFilter,
            IntPtr hEvent,
            bool asynchronous
        );

        [Flags]
        private enum RegChangeNotifyFilter : int
        {
            /// <summary> The user has changed the subkey name </summary>
            REG_NOTIFY_CHANGE_NAME = 0x1,
            /// <summary> The user has changed attributes</summary>
            REG_NOTIFY_CHANGE_ATTRIBUTES = 0x2,
            /// <summary> The user has changed a value</summary>
            REG_NOTIFY_CHANGE_LAST_SET = 0x4,
            /// <summary> The user has changed security descriptor</summary>
            REG_NOTIFY_CHANGE_SECURITY = 0x8
        }

        private const string RegPath = @"Software\Microsoft\Accessibility";

        public ThemeChangeListener()
        {
            // The window has zero size at 0,0 and exists only to receive messages.
            var param = new HwndSourceParameters("HiddenThemeListenerWindow")
            {
                Width = 0,
                Height = 0,
                PositionX = 0,
                PositionY = 0,
                WindowStyle = 0x00800000
            };

            _hwndSource = new HwndSource(param);
            _hwndSource.AddHook(WndProc);

            TextScaleChanged?.Invoke(GetSystemTextScale());

            StartTextScaleWatcher();
        }

        /// <summary>
        /// WM_SETTINGCHANGE arrives for many kinds of setting, so both calls run on every one.
        /// ApplyTheme returns early when the detected theme is unchanged, and LoadLanguage does the
        /// same when the language code is unchanged. Returning zero without setting handled lets
        /// default processing continue.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_SETTINGCHANGE)
            {
                ThemeManager.ApplyTheme();
                LanguageManager.Instance.LoadLanguage();
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Reads TextScaleFactor as a percentage, so 125 gives 1.25. A missing value defaults to
        /// 100 and so gives 1.0. A missing key (null), a non-integer value or a read error also
        /// gives 1.0.
        /// </summary>
        public double GetSystemTextScale()
        {
            try
            {
                const string path = @"HKEY_CURRENT_USER\Software\Microsoft\Accessibility";
                object raw = Registry.GetValue(path, "TextScaleFactor", 100);
                if (raw == null) return 1.0;

                if (int.TryParse(raw.ToString(), out var percent))
                {
                    var scale = percent / 100.0;
                    return scale;
                }

                return 1.0;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"No Registry: {ex}");
                return 1.0;
            }
        }

        // Start registry monitoring thread
        private void StartTextScaleWatcher()
        {
            // Cancellable thread
            _cts = new CancellationTokenSource();

            Task.Run(() =>
            {
                RegistryKey key = null;
                try
                {
                    // If the key is absent, the task logs a warning and ends, and text scale
                    // changes are never reported.
                    key = Registry.CurrentUser.OpenSubKey(RegPath);
                    if (key == null)
                    {
                        LogUtil.Logger.Warn($"Registry key not found: {RegPath}");
                        return;
                    }

                    SafeRegistryHandle handle = key.Handle;
                    double lastScale = GetSystemTextScale();

                    while (!_cts.Token.IsCancellationRequested)
                    {
                        // With asynchronous false, this blocks the worker thread until a value
                        // under the key or its subkeys is set. The scale is re-read each time the
                        // call returns.
                        RegNotifyChangeKeyValue(
                            handle.DangerousGetHandle(),
                            watchSubtree: true,
                            RegChangeNotifyFilter.REG_NOTIFY_CHANGE_LAST_SET,
                            IntPtr.Zero,
                            asynchronous: false
                        );

                        double newScale = GetSystemTextScale();
                        // Only changes larger than 0.001 are reported. A notification for some
                        // other Accessibility value, which leaves the scale unchanged, raises
                        // nothing.
                        if (Math.Abs(newScale - lastScale) > 0.001)
                        {
                            lastScale = newScale;
                            // Invoke blocks the worker until the subscribers have run on the UI
                            // thread. Only after that does the next wait begin.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                TextScaleChanged?.Invoke(newScale);
                            });
                        }
                    }
                }
                finally
                {
                    // Disposing the key also releases the handle that the notification call used.
                    if (key != null) key.Dispose();
                }
            }, _cts.Token);
        }

        public void Dispose()
        {
            if (_hwndSource != null)
            {
                _hwndSource.RemoveHook(WndProc);
                _hwndSource.Dispose();
            }
        }
    }
}
