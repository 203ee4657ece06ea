/*
 * Watches the per-user Personalize registry key on a background task and reports the system app
 * theme to a callback as dark (true) or light (false). Start launches WatchLoop with a fresh
 * cancellation token unless a loop is already running. The loop reports the current value, then
 * repeatedly arms an asynchronous change notification on the key, waits for either that
 * notification or cancellation, and reads the value again. ReportIfChanged filters out repeated
 * values, so the callback sees only transitions after the first report. Stop cancels the token,
 * which wakes the wait and ends the loop; after that, Start can begin a new loop.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using Microsoft.Win32;

namespace CalmeZo.IssueManager
{
    internal sealed class SystemThemeRegistryWatcher
    {
        private const string PersonalizeKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        private const string AppsUseLightThemeValueName = "AppsUseLightTheme";

        /// <summary>
        /// Required at construction, so ReportIfChanged can invoke it without a null check.
        /// </summary>
        private readonly Action<bool> _onThemeChanged;
        private readonly object _lock = new object();

        /// <summary>
        /// Non-null means a loop is running. _lock guards it for both Start and Stop.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Null until the first report, so the first value read always reaches the callback. Stop
        /// does not reset it, so after a restart an unchanged theme is not reported again.
        /// </summary>
        private bool? _lastReportedIsDark;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegNotifyChangeKeyValue(
            IntPtr hKey,
            bool bWatchSubtree,
            uint dwNotifyFilter,
            IntPtr hEvent,
            bool fAsynchronous);

        // https://learn.microsoft.com/windows/win32/api/winreg/nf-winreg-regnotifychangekeyvalue
        private const uint REG_NOTIFY_CHANGE_LAST_SET = 0x00000004;

        public SystemThemeRegistryWatcher(Action<bool> onThemeChanged)
        {
            _onThemeChanged = onThemeChanged ?? throw new ArgumentNullException(nameof(onThemeChanged));
        }

        public void Start()
        {
            lock (_lock)
            {
                // Calling Start while a loop is running does nothing, so ThemeManager can call it
                // repeatedly.
                if (_cts != null) return;

                _cts = new CancellationTokenSource();
                var token = _cts.Token;
                // The loop captures its own token, so it can still see cancellation after Stop has
                // set _cts back to null.
                Task.Run(() => WatchLoop(token));
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                try
                {
                    _cts?.Cancel();
                }
                catch
                {
                }
                // Clearing the source is what allows a later Start to create a new loop.
                _cts = null;
            }
        }

        private void WatchLoop(CancellationToken token)
        {
            // Initial report
            if (TryGetSystemIsDarkMode(out var initialDark))
            {
                ReportIfChanged(initialDark);
            }

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The key is opened again on every pass, because each notification
                    // registration applies only to the handle it was made on.
                    using (var key = Registry.CurrentUser.OpenSubKey(PersonalizeKeyPath))
                    {
                        if (key == null)
                        {
                            // If key doesn't exist, just sleep and retry.
                            Thread.Sleep(2000);
                            continue;
                        }

                        // A new auto-reset event is created on each pass; the asynchronous
                        // registration signals it when a watched value changes.
                        using (var evt = new AutoResetEvent(false))
                        {
                            var handle = key.Handle;
                            if (handle == null || handle.IsInvalid)
                            {
                                Thread.Sleep(2000);
                                continue;
                            }

                            // Arguments in order: watch only this key and not its subtree, notify
                            // on value changes, signal evt, and return immediately rather than
                            // block. A registration fires once, so the loop re-arms it after each
                            // change.
                            var rc = RegNotifyChangeKeyValue(
                                handle.DangerousGetHandle(),
                                false,
                                REG_NOTIFY_CHANGE_LAST_SET,
                                evt.SafeWaitHandle.DangerousGetHandle(),
                                true);

                            // A nonzero return is a Win32 error code. The loop waits two seconds
                            // and tries to register again.
                            if (rc != 0)
                            {
                                Thread.Sleep(2000);
                                continue;
                            }

                            // WaitAny returns 0 when the registry event fires and 1 when the token
                            // is cancelled.
                            var idx = WaitHandle.WaitAny(new WaitHandle[] { evt, token.WaitHandle });
                            if (idx == 1 || token.IsCancellationRequested)
                            {
                                return;
                            }

                            // If the value cannot be read as an int, this pass reports nothing and
                            // the loop re-arms.
                            if (TryGetSystemIsDarkMode(out var isDark))
                            {
                                ReportIfChanged(isDark);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("SystemThemeRegistryWatcher error: " + ex.Message);
                    // The two-second pause keeps a failure that repeats from spinning the loop.
                    Thread.Sleep(2000);
                }
            }
        }

        private void ReportIfChanged(bool isDark)
        {
            // Worked example: last reported false, new value false, so it returns early. Last
            // reported false, new value true, so it records true and calls the callback.
            if (_lastReportedIsDark.HasValue && _lastReportedIsDark.Value == isDark)
            {
                return;
            }

            // The value is recorded before the callback runs, so a callback that throws is not
            // called again for the same value.
            _lastReportedIsDark = isDark;
            try
            {
                // Exceptions from the callback are swallowed so that they cannot end the watch
                // loop.
                _onThemeChanged(isDark);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns false, with isDark set to false, when the key is missing, the value is absent or
        /// not an int, or the read throws. Callers then keep their previous state.
        /// </summary>
        internal static bool TryGetSystemIsDarkMode(out bool isDark)
        {
            isDark = false;
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(PersonalizeKeyPath))
                {
                    if (key != null)
                    {
                        // AppsUseLightTheme: 1 = Light, 0 = Dark
                        var v = key.GetValue(AppsUseLightThemeValueName);
                        if (v is int i)
                        {
                            isDark = (i == 0);
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
