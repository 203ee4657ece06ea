/*
 * Coordinates power-saving mode: event sources report enter or exit requests through
 * TriggerPowerSaving, and each request runs on a thread-pool task that takes an AutoResetEvent as
 * a lock, so only one transition runs at a time. Entering waits a cancellable three seconds, then
 * checks on the UI dispatcher whether the main window is active. Only if it is not active does it
 * dispatch a powerSavingMode shell event, raise OnPowerSaving and apply each IPowerProfile.
 * Exiting cancels a pending enter and then runs the same steps with false. Initialize hooks the
 * sources and Dispose unhooks them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GarneVel.Protocol.ToastNotification;
using System.Security.Policy;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using GarneVel.Dependency;
using GarneVel.InjectionObject;
using System.Windows;
using System.Windows.Threading;
using System.Drawing.Imaging;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Controls;
using GarneVel.Utilities;
using System.Threading;
using SerializeUtil = Evritra.VantageService.Utilities.SerializeUtil.SerializeUtil;

namespace GarneVel.PowerManagement
{
    internal class PowerManager : IDisposable
    {
        public static PowerManager Instance { get; } = new PowerManager();

        public event Action<bool> OnPowerSaving;

        public bool IsPowerSavingMode  { get; private set; }

        /// <summary>
        /// Starts signaled, so the first transition gets the lock at once. Each task waits on it
        /// and sets it again when it finishes, and because an AutoResetEvent releases one waiter
        /// per Set, transitions never overlap.
        /// </summary>
        private AutoResetEvent _autoResetEvent = new AutoResetEvent(true);

        /// <summary>
        /// Token source for the enter attempt now in progress. Each enter task replaces it after it
        /// gets the lock, and every new enter or exit request cancels it.
        /// </summary>
        private CancellationTokenSource _focusCts;
        private List<IPowerEventSource> _eventSources;
        private List<IPowerProfile> _powerProfiles;

        /// <summary>
        /// Registers the focus-based and window-state sources and the process profile. The order of
        /// _powerProfiles is the order in which profiles are applied on both enter and exit.
        /// </summary>
        public PowerManager()
        {
            _eventSources = new List<IPowerEventSource>();
            _powerProfiles = new List<IPowerProfile>();

            _eventSources.Add(new WindowFocusPowerEventSource());
            _eventSources.Add(new WindowStatePowerEventSource());

            _powerProfiles.Add(new ProcessProfile());
        }

        /// <summary>
        /// The handler is attached before Initialize, so a source that fires during its own
        /// initialization already reaches the manager. If one source fails, the error is logged and
        /// the other sources are still initialized, but the failed source keeps its handler
        /// attached.
        /// </summary>
        public void Initialize()
        {
            _eventSources.ForEach(x =>
            {
                x.TriggerPowerSaving += On_PowerSaving;
                try
                {
                    x.Initialize();
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error(x.GetType().Name + " initialize failed, error: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Runs on whatever thread the source raises on and only schedules background work. The
        /// catch therefore covers scheduling errors, not failures inside the tasks.
        /// </summary>
        private void On_PowerSaving(bool isSaving)
        {
            try
            {
                if (isSaving)
                {
                    EnterPowerSavingMode();
                }
                else
                {
                    ExitPowerSavingMode();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"On_PowerSaving({isSaving}) failed, exception: {ex.Message}");
            }
        }

        private void ExitPowerSavingMode()
        {
            LogUtil.Logger.Info("ExitPowerSavingMode()");
            // Cancelling first stops an enter that is still in its three-second delay. A quick
            // deactivate followed by an activate then does not end in power saving.
            if (_focusCts != null && !_focusCts.IsCancellationRequested)
            {
                _focusCts.Cancel();
            }

            // Waiting for the lock happens on a pool thread, so the caller, often the UI thread,
            // is not blocked. IsPowerSavingMode becomes false only if the exit steps return
            // without throwing, and the lock is released either way.
            Task.Run(async () =>
            {
                _autoResetEvent.WaitOne();
                LogUtil.Logger.Info("ExitPowerSavingMode() get lock");
                try
                {
                    LogUtil.Logger.Info("Start to exit power saving mode");
                    await InternalExitPowerSavingModeAsync();
                    IsPowerSavingMode = false;
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("Exit saving power mode failed, info: " + ex.Message);
                }
                _autoResetEvent.Set();
                LogUtil.Logger.Info("ExitPowerSavingMode() release lock");
            });
        }

        private void EnterPowerSavingMode()
        {
            LogUtil.Logger.Info("EnterPowerSavingMode()");
            // A second enter request cancels the delay of one that is already waiting, so rapid
            // repeated triggers do not stack up three-second waits.
            if (_focusCts != null && !_focusCts.IsCancellationRequested)
            {
                _focusCts.Cancel();
            }

            Task.Run(async () =>
            {
                _autoResetEvent.WaitOne();
                LogUtil.Logger.Info("EnterPowerSavingMode() get lock");
                // The source is created only after the lock is held. A request that arrives while
                // this task still waits for the lock therefore cancels the previous attempt's
                // source, not this one.
                _focusCts = new CancellationTokenSource();
                try
                {
                    // If the three-second grace period is cancelled, the lock is released and the
                    // attempt is dropped without touching the shell event or any profile.
                    await Task.Delay(3000, _focusCts.Token);
                }
                catch
                {
                    LogUtil.Logger.Info("EnterPowerSavingMode() Task.Delay cacelled");
                    _autoResetEvent.Set();
                    return;
                }
                LogUtil.Logger.Info("EnterPowerSavingMode() Task dely completed");

                bool isActivated = false;

                // The MainWindow handle is read through VantageUiDispatcher because it is a WPF
                // object. isActivated stays false when there is no main window.
                VantageUiDispatcher.Run(() =>
                {
                    if (Application.Current.MainWindow != null)
                    {
                        isActivated = WindowsApiHelper.IsWindowActive(new System.Windows.Interop.WindowInteropHelper(Application.Current.MainWindow).Handle);
                    }
                });

                // Drops the attempt if the window is active again or a cancel arrived during the
                // check, for example when the user clicks back within the three seconds.
                if (isActivated || _focusCts.Token.IsCancellationRequested)
                {
                    LogUtil.Logger.Info("EnterPowerSavingMode() window is Activated or IsCancellationRequested");
                    _autoResetEvent.Set();
                    return;
                }

                try
                {
                    // Profiles receive the token, so a later request can cancel them.
                    // IsPowerSavingMode is set only after every profile has returned.
                    await InternalEnterPowerSavingModeAsync(_focusCts.Token);
                    IsPowerSavingMode = true;
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("Enter saving power mode failed, info: " + ex.Message);
                }
                finally
                {
                    _autoResetEvent.Set();
                    LogUtil.Logger.Info("EnterPowerSavingMode() release lock");
                }
            });
        }

        /// <summary>
        /// Runs in this order: the shell event with value true, then the OnPowerSaving subscribers,
        /// then each profile in list order. A failing profile is logged and the next one still
        /// runs, while a failure in the event or a subscriber skips every profile; no exception
        /// leaves this method.
        /// </summary>
        private async Task InternalEnterPowerSavingModeAsync(CancellationToken token)
        {
            LogUtil.Logger.Info("InternalEnterPowerSavingModeAsync()");

            try
            {
                VantageAPI.Instance.Shell.DispatchEvent("powerSavingMode", SerializeUtil.ToJson(new ValueData<bool>(true)));
                OnPowerSaving?.Invoke(true);
                foreach (var _profile in _powerProfiles)
                {
                    try
                    {
                        await _profile.EnterPowerSavingAsync(token);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error(_profile.GetType().Name + ": InternalEnterPowerSavingModeAsync failed, error: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("InternalEnterPowerSavingModeAsync failed, exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Mirrors the enter steps with value false. Profiles get no token here, so an exit cannot
        /// be cancelled once it has the lock.
        /// </summary>
        private async Task InternalExitPowerSavingModeAsync()
        {
            LogUtil.Logger.Info("InternalExitPowerSavingModeAsync()");

            try
            {
                VantageAPI.Instance.Shell.DispatchEvent("powerSavingMode", SerializeUtil.ToJson(new ValueData<bool>(false)));
                OnPowerSaving?.Invoke(false);
                foreach (var _profile in _powerProfiles)
                {
                    try
                    {
                        await _profile.ExitPowerSavingAsync();
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error(_profile.GetType().Name + ": InternalExitPowerSavingModeAsync failed, error: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("InternalExitPowerSavingModeAsync failed, exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Detaches the manager's handler from each source and empties the profile list, so later
        /// triggers no longer reach it and later transitions apply no profiles.
        /// </summary>
        public void Dispose()
        {
            _eventSources.ForEach(x =>
            {
                x.TriggerPowerSaving -= On_PowerSaving;
            });
            _powerProfiles.Clear();
        }
    }
}
