/*
 * Shows the results of a Bluetooth tap-to-pair scan and lets the user pair, cancel, unpair, retry
 * or dismiss, with commands arriving as JSON from the pipe client. App_PipeClientNotification
 * sends each incoming "request" to ScanCompleted, PairingInProgress, UnpairResult or a view-model
 * state change. Click handlers send requests through PipeSend on pool threads and change
 * PairingList at once, before any reply arrives. Five TimeoutTask fields either close the window
 * or start a pulse, and TimeoutInitialization cancels them all and resets the scan-window fields
 * whenever a new stage begins. Hovering and the two modal masks pause the closing timers, and the
 * Closed handler detaches the static event subscriptions.
 */
using Evritra.VantageService.Utilities;
using Microsoft.Toolkit.Uwp.Notifications;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TapToPairNotice.ClassDefinition;
using TapToPairNotice.Control;
using TapToPairNotice.Helper;
using TapToPairNotice.ViewModels;

namespace TapToPairNotice.Views
{
    /// <summary>
    /// Interaction logic for MatchingWindow.xaml
    /// </summary>
    public partial class MatchingWindow : Window, INotifyPropertyChanged
    {
        public static double DesignWidth = 380;
        /// <summary>
        /// Gate for ChoiceMaskRefresh, so that each identifyDevices result allows only one refresh
        /// request; the identifyDevices handler sets it back to true.
        /// </summary>
        private bool TriggerRefresh = true;
        /// <summary>
        /// Animation storyboard
        /// </summary>
        private Storyboard pulseStoryboard;
        /// <summary>
        /// Business Model
        /// </summary>
        private readonly MatchingViewModels MatchingViewModels;
        /// <summary>
        /// Timers for TapToPair
        /// NotTapped - Pulse animation
        /// AutoShutdown15 - Automatically close prompt if not operated for 15 seconds
        /// CompleteAutoShutdown30 - Automatically close prompt after pairing is completed or interaction with prompt fails
        /// CanceledAutoShutdown60 - Automatically close prompt after partially successful connection or no devices matched
        /// ScanTimeout - Timeout timer for device scanning (30s/15s based on count)
        /// </summary>
        public TimeoutTask NotTapped, AutoShutdown15, CompleteAutoShutdown30, CanceledAutoShutdown60, ScanTimeout;
        /// <summary>
        /// Mouse entry status
        /// </summary>
        private bool MouseEntry = false;
        /// <summary>
        /// Scan timeout related fields (form a sliding window)
        /// </summary>
        private TimeSpan ScanRemainingTime = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Length of the window that the running ScanTimeout was built against. Subtracting the
        /// task's RemainingTime from it gives the elapsed time that StartOrUpdateScanTimeout
        /// carries into a new window.
        /// </summary>
        private TimeSpan ScanTotalTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Zero means no scan window is active, which sends StartOrUpdateScanTimeout into its
        /// first-scan branch; otherwise it holds the device count of the last non-empty result.
        /// </summary>
        private int ScanDeviceCount = 0;

        /// <summary>
        /// Device matching window with timeout initialization
        /// </summary>
        public MatchingWindow()
        {
            // The view model gets this window's reference, then becomes the DataContext, so the
            // XAML bindings resolve against it from the first layout.
            InitializeComponent();
            MatchingViewModels = new MatchingViewModels(this);
            DataContext = MatchingViewModels;
            // Applies the current theme once before subscribing, so the GIF is right even if the
            // theme never changes while the window is open.
            UpdateVideoSource(ThemeManager.CurrentTheme);
            ThemeManager.ThemeChanged += UpdateVideoSource;
            // These are static events, so they hold this window for as long as they are
            // subscribed; the Closed handler removes all three so a closed window stops receiving
            // pipe messages.
            App.ClientNotification += App_PipeClientNotification;
            LanguageManager.LanguageChanged += LanguageManager_LanguageChanged;
            SizeChanged += (s, e) =>
            {
                // Limits the window to the work area minus 20 and gives the scroll area what is
                // left after the top area, the buttons and a 90 margin. For example, a 1040 work
                // area gives MaxHeight 1020, and with a 200 top area and 60 of buttons the list
                // may grow to 670.
                var MaxWindowHeight = SystemParameters.WorkArea.Height - 20;
                MaxHeight = MaxWindowHeight;
                var MaxListHeigh = MaxHeight - TopArea.ActualHeight - SuccessButtons.ActualHeight - 90;
                OverallScrollbar.MaxHeight = MaxListHeigh;
            };
            // Runs once the window is closed, whichever handler or timer called Close.
            Closed += (send, e) =>
            {
                ThemeManager.ThemeChanged -= UpdateVideoSource;
                App.ClientNotification -= App_PipeClientNotification;
                LanguageManager.LanguageChanged -= LanguageManager_LanguageChanged;

                // The close notice goes to the pipe on a pool thread, so the Closed handler does
                // not wait for the pipe.
                Task.Run(() =>
                {
                    PipeSend.MatchingWindowClose();
                });
            };
            // Starts the pulse highlight 5 seconds after it is armed; StartNotTapped arms it only
            // for a single-device result.
            NotTapped = new TimeoutTask(TimeSpan.FromSeconds(5), () =>
            {
                StartPulse();
            });
            // Closes the window 15 seconds after StartAutoShutdown15 arms it, and reports the
            // first-tap telemetry key first.
            AutoShutdown15 = new TimeoutTask(TimeSpan.FromSeconds(15), () =>
            {
                LogUtil.Logger.Info("AutoShutdown15 triggered");
                EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>{
                    { "Features.HardwareSettings.TaptopairADHOCFirstTapClick", 9 }
                });
                Close();
            });
            // Built with a default close action; StartAutoShutdown30 passes its own action to
            // Start, which the pairing-success and unpair-success paths use to attach their
            // callbacks.
            CompleteAutoShutdown30 = new TimeoutTask(TimeSpan.FromSeconds(30), () =>
            {
                LogUtil.Logger.Info("CompleteAutoShutdown30 triggered");
                Close();
            });
            // Armed when a pairCanceled message marks a listed device as CancelEnd; it reports
            // telemetry and then closes.
            CanceledAutoShutdown60 = new TimeoutTask(TimeSpan.FromSeconds(60), () =>
            {
                LogUtil.Logger.Info("CanceledAutoShutdown60 triggered");
                EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>{
                    { "Features.HardwareSettings.TaptopairADHOCSecondTapCancelfinishClick", 9 }
                });
                Close();
            });
            // ScanTimeout: 15s for 1 device, 30s for 2+ devices
            ScanTimeout = new TimeoutTask(TimeSpan.FromSeconds(15), () =>
            {
                // Picks the telemetry key from ScanDeviceCount as read when the timer fires: 1
                // gives the single-tap key, more than 1 gives the list key, and 0 reports nothing
                // before closing. StartOrUpdateScanTimeout replaces this instance with one built
                // for the real window length.
                LogUtil.Logger.Info("ScanTimeout triggered");
                // Determine telemetry based on current device count
                if (ScanDeviceCount == 1)
                {
                    EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
                    {
                        { "Features.HardwareSettings.TaptopairADHOCFirstTapClick", 9 }
                    });
                }
                else if (ScanDeviceCount > 1)
                {
                    EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
                    {
                        { "Features.HardwareSettings.TaptopairADHOCFirstTapListClick", 9 }
                    });
                }
                Close();
            });
            // Runs after all five tasks exist, since it calls Cancel on each; it also leaves
            // ScanDeviceCount at 0 so the first scan result starts a fresh window.
            TimeoutInitialization();
        }
        /// <summary>
        /// Listen for PipeClient messages
        /// </summary>
        /// <param name="data"></param>
        private void App_PipeClientNotification(JObject data)
        {
            // Any exception while handling a message is logged by its message only and goes no
            // further up the static event.
            try
            {
                // Only adhoc_singleDevice commands that carry a request are handled; every other
                // message is ignored.
                if (data["cmd"]?.ToString() == "adhoc_singleDevice" && data["request"] != null)
                {
                    string request = data["request"].ToString();
                    if (request == "identifyDevices")
                    {
                        // A new identification result allows the user to ask for one more refresh.
                        TriggerRefresh = true;
                        ScanCompleted(data);
                    }
                    else if (request == "pairingDevice")
                    {
                        PairingInProgress(data, PairType.Loading);
                    }
                    else if (request == "pairedSuccess")
                    {
                        PairingInProgress(data, PairType.Success);
                    }
                    else if (request == "pairFail")
                    {
                        PairingInProgress(data, PairType.Fail);
                    }
                    else if (request == "pairCanceled")
                    {
                        PairingInProgress(data, PairType.CancelEnd);
                    }
                    else if (request == "unPairResult")
                    {
                        UnpairResult(data);
                    }
                    else if (request == "btScanning")
                    {
                        // Scanning restarts the whole timer state, so no closing timer left from
                        // an earlier stage fires during the scan, and the next identifyDevices
                        // result starts a new scan window.
                        TimeoutInitialization();
                        MatchingViewModels.DeviceScanning();
                    }
                    else if (request == "btAdapterError")
                    {
                        TimeoutInitialization();
                        MatchingViewModels.DeviceBTAbnormality();
                    }
                    else if (request == "tryBtAdpaterOnResult")
                    {
                        // Only a "fail" result switches to the adapter-error display; any other
                        // value leaves the current display as it is.
                        if (data["tryBtAdpaterOnResult"].ToString() == "fail")
                        {
                            TimeoutInitialization();
                            MatchingViewModels.DeviceBTAbnormality();
                        }
                    }
                    else if (request == "canHandleOnTap")
                    {
                        // Replies whether the next tap may be handled. It is refused while either
                        // confirmation mask is shown, even when the view model would allow it.
                        bool ForceHold = (CloseConfirmation.Visibility == Visibility.Visible) || (UnpairMask.Visibility == Visibility.Visible);
                        bool IsEnabled = MatchingViewModels.CanOnTap && !ForceHold;
                        PipeSend.IgnoreTap(data["cmd"]?.ToString(), IsEnabled);
                    }
                    else if (request == "deletePairedDevice")
                    {
                        // Closes the window if the deleted address matches any listed device. Both
                        // sides are trimmed and compared case-insensitively, so "AA:BB" matches "
                        // aa:bb ".
                        string btAddress = data["deletePairedDevice"]?.ToString()?.Trim();

                        if (string.IsNullOrWhiteSpace(btAddress) || MatchingViewModels.PairingList == null)
                        {
                            return;
                        }

                        bool isMatched = MatchingViewModels.PairingList.Any(x =>
                            !string.IsNullOrWhiteSpace(x.BTAddress) &&
                            string.Equals(x.BTAddress.Trim(), btAddress, StringComparison.OrdinalIgnoreCase));
                        // Logs the whole current list as indented JSON next to the match result.
                        LogUtil.Logger.Info($"isMatched:{isMatched},  deletePairedDevice: {btAddress},  PairingList: {Newtonsoft.Json.JsonConvert.SerializeObject(MatchingViewModels.PairingList, Newtonsoft.Json.Formatting.Indented)}");
                        if (isMatched)
                        {
                            Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Timer management
        /// </summary>
        public void TimeoutInitialization()
        {
            // Cancels every timer and clears the pulse; StopPulse also swaps the background back
            // to transparent.
            NotTapped.Cancel();
            StopPulse();
            AutoShutdown15.Cancel();
            CompleteAutoShutdown30.Cancel();
            CanceledAutoShutdown60.Cancel();
            ScanTimeout.Cancel();
            // Resetting these three fields makes the next StartOrUpdateScanTimeout take its
            // first-scan branch with a full window.
            ScanDeviceCount = 0;
            ScanRemainingTime = TimeSpan.FromSeconds(15);
            ScanTotalTimeout = TimeSpan.FromSeconds(15);
        }
        private void StartNotTapped()
        {
            // Cancel before Start, so each single-device result counts the 5 seconds again from
            // zero.
            NotTapped.Cancel(); NotTapped.Start();
        }
        public void StartAutoShutdown15()
        {
            // When the pointer is already over the window, the timer is started and then paused at
            // once, so it only counts down after MouseLeave resumes it.
            AutoShutdown15.Cancel(); AutoShutdown15.Start();
            if (MouseEntry)
            {
                AutoShutdown15.Pause();
            }
        }
        public void StartAutoShutdown30(Action newAction)
        {
            // The new action is passed to Start, so the same task can close with or without
            // success telemetry depending on the caller.
            CompleteAutoShutdown30?.Cancel(); CompleteAutoShutdown30?.Start(newAction);
            if (MouseEntry)
            {
                CompleteAutoShutdown30?.Pause();
            }
        }
        public void StartMultipleDevicesAutoShutdown60()
        {
            CanceledAutoShutdown60.Cancel(); CanceledAutoShutdown60.Start();
            if (MouseEntry)
            {
                CanceledAutoShutdown60.Pause();
            }
        }
        /// <summary>
        /// Start or update ScanTimeout timer
        /// 1st call: Set timeout based on deviceCount (no device=30s, 1 device=15s, 2+ devices=30s)
        /// 2nd+ calls: Recalculate the remaining time against a 30s window
        ///
        /// Cases:
        /// 1. deviceCount = 0 (no scan results): 30s minus elapsed time
        /// 2. deviceCount increased: 30s minus elapsed time
        /// Otherwise the running timer is kept
        /// </summary>
        public void StartOrUpdateScanTimeout(int deviceCount)
        {
            // Window length from the count: 0 or less gives 30 s, exactly 1 gives 15 s, and 2 or
            // more gives 30 s.
            TimeSpan newTimeout = deviceCount <= 0 ? TimeSpan.FromSeconds(30) :
                                  deviceCount == 1 ? TimeSpan.FromSeconds(15) : TimeSpan.FromSeconds(30);

            // First scan
            if (ScanDeviceCount == 0)
            {
                // Negative counts are stored as 0. An empty first result therefore keeps
                // ScanDeviceCount at 0, so each further result, empty or not, again takes this
                // branch and gets a full window.
                ScanDeviceCount = deviceCount <= 0 ? 0 : deviceCount;
                ScanRemainingTime = newTimeout;
                ScanTotalTimeout = newTimeout;

                LogUtil.Logger.Info($"First scan: deviceCount={ScanDeviceCount}, timeout={ScanTotalTimeout.TotalSeconds}s");

                ScanTimeout.Cancel();
                // The callback reads ScanDeviceCount when it fires, not when it is built, so a
                // later count update changes which telemetry key is sent.
                ScanTimeout = new TimeoutTask(ScanRemainingTime, () =>
                {
                    LogUtil.Logger.Info("ScanTimeout triggered");
                    if (ScanDeviceCount == 1)
                    {
                        EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
                        {
                            { "Features.HardwareSettings.TaptopairADHOCFirstTapClick", 9 }
                        });
                    }
                    else if (ScanDeviceCount > 1)
                    {
                        EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
                        {
                            { "Features.HardwareSettings.TaptopairADHOCFirstTapListClick", 9 }
                        });
                    }
                    Close();
                });
                // Same start-then-pause pattern as the other timers, so a hovered window is armed
                // but holds still.
                if (MouseEntry)
                {
                    ScanTimeout.Start();
                    ScanTimeout.Pause();
                }
                else
                {
                    ScanTimeout.Start();
                }

                return;
            }

            // Subsequent scans
            TimeSpan currentRemaining = ScanTimeout.RemainingTime;
            // Read from the running task before it is replaced; the two branches below subtract it
            // from ScanTotalTimeout to find how much of the window has been used.
            LogUtil.Logger.Info($"Current remaining time: {currentRemaining.TotalSeconds}s");
            // Case 1: deviceCount = 0 (empty scan)
            if (deviceCount <= 0)
            {
                // Extends the window to 30 s measured from the original start. Example: a
                // one-device window of 15 s with 5 s left has used 10 s, so an empty result leaves
                // 30 − 10 = 20 s.
                TimeSpan elapsed = ScanTotalTimeout - currentRemaining;
                TimeSpan emptyTimeout = TimeSpan.FromSeconds(30);
                ScanRemainingTime = emptyTimeout - elapsed;

                // Ensure minimum 3 seconds
                if (ScanRemainingTime <= TimeSpan.Zero)
                {
                    // If 30 s or more have already been used, the window gets 3 more seconds
                    // rather than firing at once.
                    ScanRemainingTime = TimeSpan.FromSeconds(3);
                }

                // This branch runs only when ScanDeviceCount is non-zero, so the captured value is
                // the last real count; the callback uses it for telemetry even though the field is
                // now 0.
                int previousDeviceCount = ScanDeviceCount;
                ScanDeviceCount = 0;
                // The field is now 0, so the next call takes the first-scan branch and overwrites
                // this window length.
                ScanTotalTimeout = newTimeout;

                ScanTimeout.Cancel();
                LogUtil.Logger.Info($"Create new TimeoutTask, timeout={ScanRemainingTime.TotalSeconds}s");
                ScanTimeout = new TimeoutTask(ScanRemainingTime, () =>
                {
                    LogUtil.Logger.Info("ScanTimeout triggered");
                    if (previousDeviceCount == 1)
                    {
                        EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
                        {
                            { "Features.HardwareSettings.TaptopairADHOCFirstTapClick", 9 }
                        });
                    }
                    else if (previousDeviceCount > 1)
                    {
                        EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
                        {
                            { "Features.HardwareSettings.TaptopairADHOCFirstTapListClick", 9 }
                        });
                    }
                    Close();
                });
                if (MouseEntry)
                {
                    ScanTimeout.Start();
                    ScanTimeout.Pause();
                }
                else
                {
                    ScanTimeout.Start();
                }

                return;
            }

            // Case 2: Device count increased
            if (deviceCount > ScanDeviceCount)
            {
                TimeSpan elapsed = ScanTotalTimeout - currentRemaining;
                TimeSpan newTotalTimeout = TimeSpan.FromSeconds(30);
                ScanRemainingTime = newTotalTimeout - elapsed;

                LogUtil.Logger.Info($"=== Device count increased ===");
                LogUtil.Logger.Info($"Device count: {ScanDeviceCount} -> {deviceCount}");
                LogUtil.Logger.Info($"Before change - ScanTotalTimeout: {ScanTotalTimeout.TotalSeconds}s, Current remaining: {currentRemaining.TotalSeconds}s");
                LogUtil.Logger.Info($"Elapsed time: {elapsed.TotalSeconds}s");
                LogUtil.Logger.Info($"New total timeout: {newTotalTimeout.TotalSeconds}s");
                LogUtil.Logger.Info($"New remaining time: {ScanRemainingTime.TotalSeconds}s");

                // Ensure minimum 3 seconds
                if (ScanRemainingTime <= TimeSpan.Zero)
                {
                    ScanRemainingTime = TimeSpan.FromSeconds(3);
                    LogUtil.Logger.Info($"Remaining time too small, set to 3s");
                }

                // Updated before the new task is built, so its callback reports telemetry with the
                // new count.
                ScanDeviceCount = deviceCount;
                ScanTotalTimeout = newTotalTimeout;

                ScanTimeout.Cancel();
                LogUtil.Logger.Info($"Create new TimeoutTask, timeout={ScanRemainingTime.TotalSeconds}s");
                ScanTimeout = new TimeoutTask(ScanRemainingTime, () =>
                {
                    LogUtil.Logger.Info("ScanTimeout triggered");
                    if (ScanDeviceCount == 1)
                    {
                        EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
                        {
                            { "Features.HardwareSettings.TaptopairADHOCFirstTapClick", 9 }
                        });
                    }
                    else if (ScanDeviceCount > 1)
                    {
                        EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
                        {
                            { "Features.HardwareSettings.TaptopairADHOCFirstTapListClick", 9 }
                        });
                    }
                    Close();
                });
                if (MouseEntry)
                {
                    ScanTimeout.Start();
                    ScanTimeout.Pause();
                    LogUtil.Logger.Info($"Mouse on window, pause immediately after start");
                }
                else
                {
                    ScanTimeout.Start();
                    LogUtil.Logger.Info($"Start countdown, remaining time: {ScanRemainingTime.TotalSeconds}s");
                }
            }
        }
        /// <summary>
        /// NotTapped is not paused, so the pulse can still start while the pointer is over the
        /// window or a mask is open.
        /// </summary>
        public void PauseAllDelays()
        {
            AutoShutdown15.Pause();
            CompleteAutoShutdown30.Pause();
            CanceledAutoShutdown60.Pause();
            ScanTimeout.Pause();
        }
        /// <summary>
        /// Resumes the same four tasks that PauseAllDelays pauses; the mask-closing methods call it
        /// without checking MouseEntry.
        /// </summary>
        public void ContinueAllDelays()
        {
            AutoShutdown15.Resume();
            CompleteAutoShutdown30.Resume();
            CanceledAutoShutdown60.Resume();
            ScanTimeout.Resume();
        }
        private void LanguageManager_LanguageChanged()
        {
            // The unpair prompt is a formatted string set once when the mask opens, so it has to
            // be rebuilt in the new language while the mask is shown.
            MatchingViewModels.CheckAllTypes(true);
            if (UnpairMask.Visibility == Visibility.Visible)
            {
                RemovePrompt.Text = string.Format(LanguageManager.Instance["TapToPairWindow.UnpairPrompt"], MatchingViewModels.PairingCurrentItem?.Name);
            }
        }

        /// <summary>
        /// Listen for system theme switching
        /// </summary>
        private void UpdateVideoSource(ProgramTheme Theme)
        {
            // A running pulse is restarted so StartPulse looks up the gradient resource again,
            // this time for the new theme.
            if (PulseAnimation)
            {
                StartPulse();
            }
            // Light and ContrastDesert use the light GIF, and every other theme uses the dark one.
            if (Theme == ProgramTheme.Light || Theme == ProgramTheme.ContrastDesert)
            {
                animatedImage.SourcePath = "Resources/image/DynamicImageResources/bt_light.gif";
            }
            else
            {
                animatedImage.SourcePath = "Resources/image/DynamicImageResources/bt_dark.gif";
            }
        }

        /// <summary>
        /// True from the end of StartPulse until the next StopPulse; UpdateVideoSource uses it to
        /// know whether to restart the pulse.
        /// </summary>
        private bool PulseAnimation = false;

        private void StartPulse(double durationSeconds = 1)
        {
            // StopPulse leaves a transparent SolidColorBrush, so the check below passes on every
            // start and the gradient is fetched fresh each time.
            StopPulse(); 
            if (!(PulseBorder.Background is LinearGradientBrush))
            {
                var gradientBrush = TryFindResource("PulseGradientBrush") as LinearGradientBrush;
                // Clone gives a modifiable copy that the storyboard can animate without touching
                // the shared resource. If the resource is missing, a vertical
                // light-blue-to-transparent gradient is built instead.
                var brush = gradientBrush?.Clone() ??
                            new LinearGradientBrush(
                                startColor: Color.FromArgb(255, 189, 224, 245),
                                endColor: Colors.Transparent,
                                angle: 90);
                PulseBorder.Background = brush;
            }
            pulseStoryboard = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
            // Opacity runs 0.2 → 1.0 at the half-way point → 0.2 with sine easing, so the default
            // 1-second duration is one full breath, repeated forever.
            var anim = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(durationSeconds),
                RepeatBehavior = RepeatBehavior.Forever
            };
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(0.2, KeyTime.FromPercent(0.0), new SineEase() { EasingMode = EasingMode.EaseInOut }));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromPercent(0.5), new SineEase() { EasingMode = EasingMode.EaseInOut }));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(0.2, KeyTime.FromPercent(1.0), new SineEase() { EasingMode = EasingMode.EaseInOut }));
            Storyboard.SetTarget(anim, PulseBorder);
            // The path goes into the border's brush, which is why the border has to hold the
            // cloned gradient before Begin.
            Storyboard.SetTargetProperty(anim, new PropertyPath("Background.Opacity"));

            pulseStoryboard.Children.Add(anim);
            pulseStoryboard.Begin();
            PulseAnimation = true;
        }

        private void StopPulse()
        {
            PulseAnimation = false;
            // The storyboard is dropped after Stop, so the next StartPulse builds a new one.
            pulseStoryboard?.Stop();
            pulseStoryboard = null;
            PulseBorder.Background = new SolidColorBrush(Colors.Transparent);
        }
        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
            {
                { "Features.HardwareSettings.ADHOCXclick", 1 }
            });
            // Asks for confirmation while any item is Loading, Unpair or Cancel, or while the view
            // model's Unpairing flag is set. That flag is tested inside the predicate, so it
            // counts only when the list has items; a null or empty list closes straight away.
            if (MatchingViewModels.PairingList?.Any(item => item.Type == PairType.Loading || item.Type == PairType.Unpair || item.Type == PairType.Cancel || MatchingViewModels.Unpairing) ?? false)
            {
                OpenCloseConfirmation();
            }
            else
            {
                // The mask is hidden and the delays are resumed before the window closes.
                CloseCloseConfirmation();
                Close();
            }
        }
        private void LeranMore(object sender, RoutedEventArgs e)
        {
            // Telemetry and the pipe request run on a pool thread, while the window closes at
            // once.
            Task.Run(() =>
            {
                EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
            {
                {"Features.HardwareSettings.ADHOClinkclick",1 }
            });
                PipeSend.MatchingWindowLeranMore();
            });
            Close();
        }
        private void Pair(object sender, RoutedEventArgs e)
        {
            try
            {
                // Timers are reset first so no closing timer fires while pairing. The pool-thread
                // lambda reads PairingCurrentItem when it runs, not at the moment of the click.
                TimeoutInitialization();
                Task.Run(() =>
                {
                    EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
                    {
                        { "Features.HardwareSettings.TaptopairADHOCFirstTapClick", 1 }
                    });
                    PipeSend.MatchingWindowDevice(MatchingViewModels.PairingCurrentItem.BTAddress);
                });
                // The first list item shows Loading at once, before the pipe's pairingDevice reply
                // sets the same state.
                MatchingViewModels.PairingList[0].Type = PairType.Loading;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }
        }
        private void Dismiss(object sender, RoutedEventArgs e)
        {
            EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
            {
                { "Features.HardwareSettings.TaptopairADHOCFirstTapClick", 2 }
            });
            Close();
        }
        private void LoadCancel(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same pattern as Pair: reset the timers, send the cancel for the current item on
                // a pool thread, then change the first item's state.
                TimeoutInitialization();
                Task.Run(() =>
                {
                    EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>{
                    {"Features.HardwareSettings.TaptopairADHOCParing",1 }
                });
                    PipeSend.MatchingWindowCancel(MatchingViewModels.PairingCurrentItem.BTAddress);
                });
                // Shown as Cancel until a pairCanceled reply turns it into CancelEnd and arms the
                // 60-second close.
                MatchingViewModels.PairingList[0].Type = PairType.Cancel;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }
        }
        private void UnPair(object sender, RoutedEventArgs e)
        {
            EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>{
                {"Features.HardwareSettings.TaptopairADHOCPairSuccessClick", 1}
            });
            // The prompt is formatted with the current item's name; a null item puts nothing in
            // the name's place.
            RemovePrompt.Text = string.Format(LanguageManager.Instance["TapToPairWindow.UnpairPrompt"], MatchingViewModels.PairingCurrentItem?.Name);
            // Opening the mask also pauses the closing timers until the mask is closed.
            OpenUnpairMask(RemovePrompt.Text);
        }
        private void FailTryAgain(object sender, RoutedEventArgs e)
        {
            try
            {
                // No timer reset here: the pairFail message that led to this button has already
                // cancelled the timers.
                Task.Run(() =>
                {
                    EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
                    {
                        { "Features.HardwareSettings.TaptopairADHOCErrorClick", 2 }
                    });
                    PipeSend.MatchingWindowTryAgain(MatchingViewModels.PairingCurrentItem.BTAddress);
                });
                MatchingViewModels.PairingList[0].Type = PairType.Loading;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }
        }
        private void BtErrorTryAgain(object sender, RoutedEventArgs e)
        {
            try
            {
                // Resets the timers, asks the pipe to retry the adapter, and shows the scanning
                // state without waiting for a reply.
                TimeoutInitialization();
                Task.Run(() =>
                {
                    EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
                    {
                        { "Features.HardwareSettings.TaptopairADHOCNoBTClick", 1 }
                    });
                    PipeSend.MatchingWindowTryBtAdapterOne();
                });
                MatchingViewModels.DeviceScanning();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }
        }
        private void OpenSmartShareApp(object sender, RoutedEventArgs e)
        {
            Task.Run(() =>
            {
                EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
                {
                    { "Features.HardwareSettings.TaptopairADHOCNoBTClick", 4 }
                });
                PipeSend.MatchingWindowLeranMore();
            });
            Close();
        }
        private void CancelScan(object sender, RoutedEventArgs e)
        {
           // Changes only the view model's display; nothing is sent to the pipe and no timer is
           // touched.
           MatchingViewModels.EmptyDisplay();
        }
        private void SelectDevice(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The clicked row's item is captured before the pool-thread send, and the list is
                // then replaced by that one item, so later handlers that use PairingList[0] act on
                // the chosen device.
                TimeoutInitialization();
                if (sender is FrameworkElement element)
                {
                    if (element.DataContext is PairingItem item)
                    {
                        Task.Run(() =>
                        {
                            PipeSend.MatchingWindowDevice(item.BTAddress);
                        });
                        item.Type = PairType.Loading;
                        MatchingViewModels.PairingList = new ObservableCollection<PairingItem>() { item };
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }
        }
        private void ChoiceMaskRefresh(object sender, RoutedEventArgs e)
        {
            // Lets only the first click through until the next identifyDevices message sets the
            // flag again.
            if (!TriggerRefresh) return;
            TriggerRefresh = false;
            Task.Run(() =>
            {
                EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
                {
                    { "Features.HardwareSettings.TaptopairADHOCFirstTapListClick", 1 }
                });
                PipeSend.MatchingWindowRefresh();
            });
        }
        private void MouseSettings(object sender, RoutedEventArgs e)
        {
            Task.Run(() =>
            {
                EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
                {
                    { "Features.HardwareSettings.TaptopairADHOCPairSuccessClick", 2 }
                });
                // Sends the current item's IconBaseName rather than its address.
                PipeSend.MatchingWindowMouseSetings(MatchingViewModels.PairingCurrentItem.IconBaseName);
            });
        }
        private void Finish(object sender, RoutedEventArgs e)
        {
            Task.Run(() =>
            {
                EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>{
                {"Features.HardwareSettings.ADHOCfinishclick",1 }
            });
                PipeSend.MatchingWindowFinish();
            });
            Close();
        }
        private void MaskCancel(object sender, RoutedEventArgs e)
        {
            EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>{
                { "Features.HardwareSettings.TaptopairADHOCunpairclick", 0} });
            // Closing the mask resumes the delays; focus is moved back to the Unpair button at
            // Loaded priority, after the mask's collapse has been laid out.
            CloseUnpairMask();
            UnpairButton.Dispatcher.BeginInvoke(new Action(() => { UnpairButton.Focus(); }), DispatcherPriority.Loaded);
        }
        private void MaskUnpair(object sender, RoutedEventArgs e)
        {
            try
            {
                // The return inside the try still runs the finally, so the mask closes both after
                // sending the request and after an exception.
                TimeoutInitialization();
                Task.Run(() =>
                {
                    EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
                    {
                        { "Features.HardwareSettings.TaptopairADHOCunpairclick", 1}
                    });
                    PipeSend.MatchingWindowUnpair(MatchingViewModels.PairingCurrentItem.BTAddress);
                });
                // The view model shows the unpairing state at once; UnpairResult later settles it
                // from the pipe's reply.
                MatchingViewModels.DeviceUnpair();
                return;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }
            finally
            {
                CloseUnpairMask();
            }
        }
        private void CloseConfirm(object sender, RoutedEventArgs e)
        {
            EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
            {
                { "Features.HardwareSettings.ADHOCexitwindowsclick", 0 }
            });
            Close();
        }
        private void GoBack(object sender, RoutedEventArgs e)
        {
            EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>{
                {"Features.HardwareSettings.ADHOCexitwindowsclick", 1 } });
            CloseCloseConfirmation();
            // Focus goes back to the close button that opened the confirmation.
            CloseButton.Focus();
        }

        /// <summary>
        /// Unpair confirmation mask
        /// </summary>
        private void OpenUnpairMask(string UnpairMaskTitle)
        {
            EventBus.Instance.TelemetryLoggerReport("Show", new Dictionary<string, object>
            {
                { "Features.HardwareSettings.TaptopairADHOCunpairshow", 1 }
            });
            // Visibility, accessible text and the modal flag are set together, and the delays stay
            // paused until CloseUnpairMask.
            UnpairMask.Visibility = Visibility.Visible;
            UnpairMask.AccessibleText = UnpairMaskTitle;
            MainGrid.IsModalActive = true;
            PauseAllDelays();
        }
        private void CloseUnpairMask()
        {
            UnpairMask.Visibility = Visibility.Collapsed;
            MainGrid.IsModalActive = false;
            ContinueAllDelays();
        }

        /// <summary>
        /// Close confirmation mask
        /// </summary>
        private void OpenCloseConfirmation()
        {
            // Delays are paused before the mask is shown, so no timer can close the window while
            // the user decides.
            PauseAllDelays();
            EventBus.Instance.TelemetryLoggerReport("Show", new Dictionary<string, object>
            {
                { "Features.HardwareSettings.ADHOCexitwindows", 1 }
            });
            CloseConfirmation.Visibility = Visibility.Visible;
            MainGrid.IsModalActive = true;
            // The accessible text joins the prompt and its description with no separator.
            CloseConfirmation.AccessibleText = LanguageManager.Instance["TapToPairWindow.ClosePrompt"] + LanguageManager.Instance["TapToPairWindow.ClosePromptDescription"];
        }
        private void CloseCloseConfirmation()
        {
            CloseConfirmation.Visibility = Visibility.Collapsed;
            MainGrid.IsModalActive = false;
            ContinueAllDelays();
        }
        /// <summary>
        /// Focus control by index
        /// </summary>
        /// <param name="index">Focus index. Default 0, meaning select the first item with AccessibleBorder. Without a matching item the window itself is focused.</param>
        public void FocusAccessibleBorder(int index = 0)
        {
            // Deferred to Loaded priority so the item containers have been generated after a new
            // PairingList is set. An empty list returns without moving focus, and a missing
            // container focuses the window instead.
            DeviceDetailsList.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (DeviceDetailsList.Items.Count == 0)
                    return;

                if (DeviceDetailsList.ItemContainerGenerator.ContainerFromIndex(index) is FrameworkElement container)
                {
                    FindVisualChild<AccessibleBorder>(container)?.Focus();
                }
                else
                {
                    // No container for this index, focus the window instead
                    Focus();
                }
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Depth-first: each child is checked itself before its own children are searched, in child
        /// order, and the first match is returned. A null parent, or no match at all, returns null.
        /// </summary>
        public static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;

            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T result)
                    return result;
                var found = FindVisualChild<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }

        #region PropertyChangedEventHandler
        /// <summary>
        /// INotifyPropertyChanged
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Refresh interface control
        /// </summary>
        /// <param name="propertyName">Control name</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Raises PropertyChanged with the calling member's name when no name is passed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        /// <summary>
        /// Scan completed, analyze matching result
        /// </summary>
        private void ScanCompleted(JObject obj)
        {
            // Clear data
            MatchingViewModels.PairingCurrentItem = null;

            // Get device count
            int NumDevices = (obj["numDevices"]?.ToString() != null && int.TryParse(obj["numDevices"].ToString(), out int count)) ? count : 0;
            // A missing or non-integer numDevices counts as 0. Which branch runs depends on this
            // number, not on how many entries foundDevices holds.
            LogUtil.Logger.Info($"numDevices: {NumDevices}");

            // Scan matched devices
            if (NumDevices > 0)
            {
                // Sort by SortKey
                var foundDevices = obj["foundDevices"]
                    ?.Children<JObject>()
                    .Select(d => new TempDevice()
                    {
                        Name = d["btName"]?.ToString() ?? string.Empty,
                        Addr = d["btAddr"]?.ToString() ?? string.Empty,
                        Type = (d["btDeviceType"] == null || d["btDeviceType"]?.ToString() == "") ? "100" : d["btDeviceType"]?.ToString(),
                        SortKey = int.TryParse(d["sortKey"]?.ToString(), out int key) ? key : int.MaxValue
                    })
                    .OrderBy(d => d.SortKey)
                    .ToList() ?? new List<TempDevice>();

                // Multiple peripherals
                if (NumDevices > 1)
                {
                    // foundDevices is sorted by ascending sortKey, with a missing or non-numeric
                    // key sorted last as int.MaxValue; OrderBy is stable, so ties keep their
                    // message order. An empty or missing btDeviceType becomes "100" before it is
                    // mapped to an icon.
                    var PairingList = new ObservableCollection<PairingItem>(
                        foundDevices.Select(d => new PairingItem()
                        {
                            Name = d.Name,
                            BTAddress = d.Addr,
                            IconBaseName = DeviceKinds.EquipmentTypeMatching(d.Type)
                        }));
                    MatchingViewModels.PairingList = PairingList;
                    EventBus.Instance.TelemetryLoggerReport("Show", new Dictionary<string, object>
                    {
                        { "Features.HardwareSettings.TaptopairADHOCFirstTapList", DataReporting.BuildOutput(foundDevices) }
                    });
                    // With several devices the scan window is set for the count, the pulse is
                    // stopped, and focus goes to the first row once it is generated.
                    StartOrUpdateScanTimeout(NumDevices);
                    NotTapped.Cancel();
                    StopPulse();
                    FocusAccessibleBorder(0);
                }
                // Single peripheral
                else if (NumDevices == 1)
                {
                    // The single device is the first one after sorting.
                    var device = foundDevices[0];
                    var singleDevice = new PairingItem()
                    {
                        Name = device.Name,
                        BTAddress = device.Addr,
                        IconBaseName = DeviceKinds.EquipmentTypeMatching(device.Type)
                    };
                    EventBus.Instance.TelemetryLoggerReport("Show", new Dictionary<string, object>
                    {
                        { "Features.HardwareSettings.TaptopairADHOCFirstTap", DataReporting.DeviceType(device.Type) }
                    });
                    MatchingViewModels.PairingList = new ObservableCollection<PairingItem>() { singleDevice };
                    // Arms the 5-second pulse hint and then the 15-second single-device scan
                    // window.
                    StartNotTapped();
                    StartOrUpdateScanTimeout(NumDevices);
                }
            }
            else
            {
                // The empty-scan window is set before the list is cleared; with no rows to focus,
                // the window itself takes focus.
                StartOrUpdateScanTimeout(0);
                NotTapped.Cancel();
                StopPulse();
                // No peripheral
                MatchingViewModels.PairingList = new ObservableCollection<PairingItem>();
                Focus();
            }
        }
        /// <summary>
        /// Device operation prompt
        /// </summary>
        private void PairingInProgress(JObject obj, PairType Type)
        {
            // Finds the listed item whose address equals btAddr exactly (case-sensitive, unlike
            // deletePairedDevice) and gives it the new state. Loading and Fail reset every timer,
            // Success arms a 30-second close that reports telemetry first, and CancelEnd arms the
            // 60-second close.
            var pairedDeviceInfo = obj["pairedDeviceInfo"];
            if (pairedDeviceInfo != null)
            {
                if (!string.IsNullOrEmpty(pairedDeviceInfo["btAddr"]?.ToString()))
                {
                    var matchedItem = MatchingViewModels.PairingList.FirstOrDefault(x => x.BTAddress == pairedDeviceInfo["btAddr"]?.ToString());

                    if (matchedItem != null)
                    {
                        matchedItem.Type = Type;
                        if (Type == PairType.Loading)
                        {
                            TimeoutInitialization();
                        }
                        else if (Type == PairType.Success)
                        {
                            // This callback replaces the default action of CompleteAutoShutdown30
                            // for this run only.
                            StartAutoShutdown30(new Action(() =>
                        {
                            EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
                        {
                            { "Features.HardwareSettings.TaptopairADHOCPairSuccessClick", 9 }
                        });
                            Close();
                        }));
                        }
                        else if (Type == PairType.Fail)
                        {
                            TimeoutInitialization();
                        }
                        else if (Type == PairType.CancelEnd)
                        {
                            StartMultipleDevicesAutoShutdown60();
                        }
                    }
                    else
                    {
                        LogUtil.Logger.Info("No matching device found in PairingList for btAddr: " + pairedDeviceInfo["btAddr"]?.ToString());
                    }
                }
                else
                {
                    LogUtil.Logger.Info("pairedDeviceInfo btAddr is null or empty");
                }
            }
            else
            {
                LogUtil.Logger.Info("pairedDeviceInfo is null");
            }
        }
        /// <summary>
        /// Unpair result UI display
        /// </summary>
        private void UnpairResult(JObject obj)
        {
            // Changes nothing unless unPairResult is present and pairedDeviceInfo.btAddr matches a
            // listed item exactly.
            var unPairResult = obj["unPairResult"]?.ToString();
            if (unPairResult != null)
            {
                PairingItem matchedItem = null;
                var pairedDeviceInfo = obj["pairedDeviceInfo"];
                if (pairedDeviceInfo != null)
                {
                    if (!string.IsNullOrEmpty(pairedDeviceInfo["btAddr"]?.ToString()))
                    {
                        matchedItem = MatchingViewModels.PairingList.FirstOrDefault(x => x.BTAddress == pairedDeviceInfo["btAddr"]?.ToString());
                    }
                    else
                    {
                        LogUtil.Logger.Info("pairedDeviceInfo btAddr is null or empty");
                    }
                }
                else
                {
                    LogUtil.Logger.Info("pairedDeviceInfo is null");
                }

                if (matchedItem == null)
                {
                    LogUtil.Logger.Warn("Unpair failed but pairing item not found");
                    return;
                }
                if (unPairResult == "success")
                {
                    // On success the list is emptied, the empty display is shown, and the window
                    // closes 30 seconds later with no telemetry.
                    MatchingViewModels.PairingList = new ObservableCollection<PairingItem>();
                    MatchingViewModels.EmptyDisplay();
                    EventBus.Instance.TelemetryLoggerReport("Show", new Dictionary<string, object>
                    {
                        { "Features.HardwareSettings.TaptopairADHOCunpairfinish", 1 }
                    });
                    StartAutoShutdown30(new Action(() =>
                    {
                        Close();
                    }));
                }
                else if (unPairResult == "fail")
                {
                    // On failure the device goes back to Success and becomes the only row, so its
                    // paired actions are offered again.
                    matchedItem.Type = PairType.Success;
                    MatchingViewModels.PairingList = new ObservableCollection<PairingItem>() { matchedItem };
                    LogUtil.Logger.Info("unPairResult is fail");
                }
                else
                {
                    LogUtil.Logger.Info("unPairResult is neither success nor fail");
                }
            }
            else
            {
                LogUtil.Logger.Info("unPairResult is null");
            }
        }

        #region Mouse entry and exit event, used to pause and resume timer tasks

        /// <summary>
        /// Records the hover so timers armed later start paused, and pauses the ones already
        /// running.
        /// </summary>
        private void Window_MouseEnter(object sender, MouseEventArgs e)
        {
            MouseEntry = true;
            PauseAllDelays();
        }

        private void Window_MouseLeave(object sender, MouseEventArgs e)
        {
            MouseEntry = false;
            // While either mask is visible, the delays stay paused after the pointer leaves;
            // closing the mask resumes them.
            if (CloseConfirmation.Visibility == Visibility.Visible || UnpairMask.Visibility == Visibility.Visible)
            {
                return;
            }
            ContinueAllDelays();
        }

        #endregion
    }
}
