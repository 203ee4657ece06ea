/*
 * Decides whether the UI should be dark by combining a mode preference (Dark, Light or System)
 * with the system theme. ThemeChanged is raised only when the resulting dark/light value flips.
 * Start turns on the registry watcher and, on a worker task, asks the companion app over an
 * app-service connection for its saved mode. ApplyVantageMode supplies that mode later from a
 * string. In System mode, watcher reports feed SetIsDark and the system value is read again
 * immediately. In Dark or Light mode the watcher is stopped and the fixed value applies. _lock
 * guards the mode, the started flag and the dark state, and handlers are invoked outside it.
 */
using System;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;

namespace CalmeZo.IssueManager
{
    internal sealed class ThemeManager
    {
        private readonly object _lock = new object();

        private readonly SystemThemeRegistryWatcher _systemThemeWatcher;

        private bool _started;
        /// <summary>
        /// Starts at System, so the watcher's reports count as soon as Start runs, even before the
        /// saved preference arrives.
        /// </summary>
        private ThemeMode _currentMode = ThemeMode.System;

        /// <summary>
        /// Starts at false. If the system is light at startup, SetIsDark(false) sees no change and
        /// raises no event.
        /// </summary>
        private bool _isDark;

        public event Action<bool> ThemeChanged;

        public bool IsDarkMode
        {
            get
            {
                lock (_lock)
                {
                    return _isDark;
                }
            }
        }

        public ThemeMode Mode
        {
            get
            {
                lock (_lock)
                {
                    return _currentMode;
                }
            }
        }

        public ThemeManager()
        {
            _systemThemeWatcher = new SystemThemeRegistryWatcher(OnSystemThemeChanged);
        }

        public void Start()
        {
            lock (_lock)
            {
                // A second Start is ignored. Stop clears the flag so that Start can run again.
                if (_started) return;
                _started = true;
            }

            // Always watch system theme; while following system, ApplyMode(System) will re-assert.
            _systemThemeWatcher.Start();

            // The preference lookup is fire-and-forget, so Start returns before the saved mode is
            // known.
            _ = Task.Run(async () =>
            {
                try
                {
                    var mode = await TryGetVantageThemePreference().ConfigureAwait(false);
                    // If the lookup fails, TryGetVantageThemePreference returns System, and this
                    // call keeps following the system theme.
                    ApplyMode(mode);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("[ThemeManager] Start resolve preference failed: " + ex.Message);
                }
            });
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (!_started) return;
                _started = false;
            }

            try
            {
                _systemThemeWatcher.Stop();
            }
            catch
            {
            }
        }

        public void ApplyVantageMode(string mode)
        {
            // The text goes through ParseMode, so any value other than dark or light, including
            // null, selects System.
            var m = ParseMode(mode);
            ApplyMode(m);
        }

        private void OnSystemThemeChanged(bool isDark)
        {
            lock (_lock)
            {
                // Reports that arrive while a fixed Dark or Light mode is set are dropped, so the
                // fixed value is not overridden.
                if (_currentMode != ThemeMode.System)
                {
                    return;
                }
            }

            SetIsDark(isDark);
        }

        private void ApplyMode(ThemeMode mode)
        {
            var shouldFollow = mode == ThemeMode.System;
            lock (_lock)
            {
                _currentMode = mode;
            }

            if (shouldFollow)
            {
                try
                {
                    // Does nothing if the watcher is already running. Any failure is ignored,
                    // because the direct read below still sets the current state.
                    _systemThemeWatcher.Start();
                }
                catch
                {
                }
                // Re-assert by reading current system theme
                if (SystemThemeRegistryWatcher.TryGetSystemIsDarkMode(out var sys))
                {
                    SetIsDark(sys);
                }
            }
            else
            {
                try
                {
                    // Stopping the watcher ensures later system changes are not delivered. Even if
                    // one is, OnSystemThemeChanged drops it while the mode is not System.
                    _systemThemeWatcher.Stop();
                }
                catch
                {
                }
                // Light maps to false and Dark maps to true.
                SetIsDark(mode == ThemeMode.Dark);
            }
        }

        private void SetIsDark(bool isDark)
        {
            Action<bool> cb = null;
            bool changed;

            lock (_lock)
            {
                // Example: _isDark is true and the new value is false, so changed is true and the
                // handler runs. Setting true again gives changed false and no event.
                changed = (_isDark != isDark);
                _isDark = isDark;
                // The handler delegate is copied under the lock and invoked after releasing it, so
                // handlers never run while _lock is held.
                cb = ThemeChanged;
            }

            if (!changed) return;

            try
            {
                cb?.Invoke(isDark);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("[ThemeManager] ThemeChanged handler failed: " + ex.Message);
            }
        }

        private static ThemeMode ParseMode(string mode)
        {
            // Example: " Dark " becomes "dark", which gives Dark. Null becomes an empty string,
            // which falls to the default and gives System.
            var m = (mode ?? string.Empty).Trim().ToLowerInvariant();
            switch (m)
            {
                case "dark":
                    return ThemeMode.Dark;
                case "light":
                    return ThemeMode.Light;
                default:
                    return ThemeMode.System;
            }
        }

        private static async Task<ThemeMode> TryGetVantageThemePreference()
        {
            try
            {
                var connection = new AppServiceConnection
                {
                    PackageFamilyName = "E046963F.EvritraCompanion_k1h2ywk1493x8",
                    AppServiceName = "CoreService"
                };

                var result = await connection.OpenAsync();
                // Any status other than Success gives System, meaning the theme follows the
                // system.
                if (result != AppServiceConnectionStatus.Success) return ThemeMode.System;

                var message = new ValueSet
                {
                    { "Command", "Get-Settings" },
                    { "Payload", "{\"Container\":\"VantageModeSettings\",\"Key\":\"UpdatedTheme\"}" }
                };

                var response = await connection.SendMessageAsync(message);
                // A response with no message, or a message without a Result entry, leaves payload
                // null, and the method then returns System.
                var payload = response?.Message is not null && response.Message.ContainsKey("Result")
                    ? response.Message["Result"]
                    : null;

                // A non-string Result becomes null through the as cast, which also leads to
                // System.
                var jsonText = payload as string;
                if (string.IsNullOrEmpty(jsonText)) return ThemeMode.System;

                // payload is expected like {"mode":"system"}
                var obj = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, object>>(jsonText);
                if (obj != null && obj.TryGetValue("mode", out var modeObj))
                {
                    // A mode value that is not a string becomes null, and ParseMode maps null to
                    // System. A dictionary without a mode key falls through to the final return.
                    return ParseMode(modeObj as string);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("[ThemeManager] TryGetVantageThemePreference failed: " + ex.Message);
            }

            return ThemeMode.System;
        }
    }
}
