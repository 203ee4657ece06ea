/*
 * Drives the notice process from launch to exit. Initialization subscribes to toast activation and
 * to engine events, starts listening, and applies theme and language. It then parses the launch
 * argument and chooses between showing a toast, opening a window or waiting briefly for a device
 * event. OOBEToast builds a two-button toast and wires its Dismissed and Failed handlers.
 * Toast_Activated reads the clicked button, asks over the pipe for the Bluetooth state, then opens
 * the pairing window, requests Bluetooth enabling, or records a reminder and shuts down. Several
 * paths end the process with Environment.Exit.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TapToPairNotice;
using TapToPairNotice.Helper;
using TapToPairNotice.Product.Vantage;
using TapToPairNotice.Views; // 确保包含此命名空间
using Evritra.VantageService.Utilities.LogUtil;

namespace TapToPairNotice.Product.Vantage
{
    public class AppInitializer
    {
        public static AppInitializer Instance { get; } = new();
        /// <summary>
        /// Holds the parsed launch argument. It is set once in Initialization and stays null when
        /// the process was started by a toast click.
        /// </summary>
        public static JObject ArgsData;

        /// <summary>
        /// Lets the adhoc timeout call Environment.Exit only once.
        /// </summary>
        private static bool isExiting = false;
        /// <summary>
        /// True when the process was launched with -ToastActivated. In that case Initialization
        /// skips argument parsing, and Toast_Activated sends the link confirmation instead.
        /// </summary>
        private bool ToastWakeUp = false;
        private readonly string Tag = "TapToPair";
        private readonly string Group = "Group";
        /// <summary>
        /// Set when the first qualifying adhoc event opens MatchingWindow. Later adhoc events do
        /// not open another window, and the 2-second timeout no longer exits.
        /// </summary>
        private bool isAD_HOCShowed = false;

        /// <summary>
        /// Keys are the delay indexes chosen from remindmeButton: "2hours" gives 1, "tomorrow"
        /// gives 2, and anything else gives 3. The action values are the strings Toast_Activated
        /// matches when the second button is clicked.
        /// </summary>
        private static readonly Dictionary<int, (string ContentKey, string ActionValue)> DelayButtonConfigs =
        new()
        {
            { 1, ("StartedWindow.DelayButton1", "2h") },
            { 2, ("StartedWindow.DelayButton2", "24h") },
            { 3, ("StartedWindow.DelayButton3", "Dismiss") }
        };

        /// <summary>
        /// Raised on the dispatcher thread with each parsed event whose cmd is not
        /// oobe_getStartedEnableBtAdap, including adhoc events that open no window.
        /// </summary>
        public event Action<JObject> Notification;

        private AppInitializer() { }

        public void Initialization(string[] args)
        {
            // Subscribed first, because a process started by a toast click receives the clicked
            // button only through this handler.
            ToastNotificationManagerCompat.OnActivated += Toast_Activated;

            EventBus.Instance.RegisterCustomEvent("SmartEngine.TapToPairNoiseAddinSendRequestEvent", ev =>
            {
                // Windows are created and Notification is raised on the WPF dispatcher thread,
                // whatever thread delivers the event.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    LogUtil.Logger.Info($"SmartEngine.TapToPairNoiseAddinSendRequestEvent EventNews: {ev.ToJson()}");
                    if (ev.EventArgs == "")
                    {
                        return;
                    }
                    try
                    {
                        JObject jsonObject = JObject.Parse(ev.EventArgs);
                        string Cmd = jsonObject.Value<string>("cmd");
                        string EnableBtResult = jsonObject.Value<string>("enableBtResult");
                        string request = jsonObject.Value<string>("request");
                        // A missing numDevices counts as 0, so an identifyDevices request without
                        // a count does not open MatchingWindow.
                        int numDevices = jsonObject.Value<int?>("numDevices") ?? 0;
                        // The Bluetooth-enable result opens the pairing window on "success" and
                        // BtAbnormalWindow on "fail". Any other value does nothing, and these
                        // events are not forwarded to Notification.
                        if (Cmd == "oobe_getStartedEnableBtAdap")
                        {
                            if (EnableBtResult == "success")
                            {
                                WindowManager.OpenWindow(new TapToPair());
                            }
                            else if (EnableBtResult == "fail")
                            {
                                WindowManager.OpenWindow(new BtAbnormalWindow());
                            }
                        }
                        else
                        {
                            if ((!isAD_HOCShowed) && (Cmd == "adhoc_singleDevice"))
                            {
                                // Example:
                                // {"cmd":"adhoc_singleDevice","request":"identifyDevices","numDevices":1}
                                // opens the window, while numDevices 0 does not. A btAdapterError
                                // request opens it whatever the count.
                                if ((request == "identifyDevices" && numDevices > 0) || request == "btAdapterError")
                                {
                                    isAD_HOCShowed = true;
                                    WindowManager.OpenWindow(new MatchingWindow());
                                }
                            }
                            Notification?.Invoke(jsonObject);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error($"TapToPairNoiseAddinSendRequestEvent.EventArgs Error: {ex} data: {ev.EventArgs}");
                    }
                });
            });

            // The event callback is registered above before listening starts, so events that
            // arrive early already find their handler.
            Task.Run(() => { EventBus.Instance.Listen(); });
            ThemeAndLanguage();
            DisableWPFTabletSupport();
            ToastWakeUp = args.Contains("-ToastActivated");
            // A toast-launched process skips the argument handling below and waits for
            // Toast_Activated.
            if (ToastWakeUp) { return; }
            try
            {
                // Turns the loose key: value argument into JSON by quoting keys, then quoting
                // values, then trimming spaces inside the quoted values. Example: {cmd:
                // oobe_getstarted, remindmeButton: 2hours} becomes {"cmd":"oobe_getstarted",
                // "remindmeButton":"2hours"}.
                ArgsData = JObject.Parse(Regex.Replace(Regex.Replace(Regex.Replace(args[0], @"(\w+)\s*:", "\"$1\":"), @":\s*([^,}]+)", @":""$1"""), @":""\s*([^""]*?)\s*""", @":""$1"""));
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Failed to parse the incoming data: {ex}");
                // An argument that cannot be parsed ends the process without showing anything.
                Environment.Exit(0);
            }
            string cmd = ArgsData["cmd"]?.ToString();
            // Confirms the received cmd on a worker thread without waiting for it, so the switch
            // below runs at the same time.
            Task.Run(() => { PipeSend.LinkSuccessful(cmd); });
            string RemindmeButton = ArgsData["remindmeButton"]?.ToString();
            switch (cmd)
            {
                case "oobe_getstarted":
                case "oobe_getStartedEnableBtAdap":
                    // "oobe_getstarted" is treated as Bluetooth already on, which makes the toast
                    // offer Start. The other command shows the enable-Bluetooth wording and
                    // action.
                    var isBluetoothEnabled = cmd == "oobe_getstarted";
                    int delayIndex = RemindmeButton switch
                    {
                        "2hours" => 1,
                        "tomorrow" => 2,
                        _ => 3
                    };
                    OOBEToast(isBluetoothEnabled, delayIndex);
                    break;
                case "oobe_getstartedShow":
                    WindowManager.OpenWindow(new TapToPair());
                    break;
                case "adhoc_singleDevice":
                    // Nothing is shown at this point. If no adhoc event has opened MatchingWindow
                    // within 2 seconds, the process exits.
                    Task.Run(async () =>
                    {
                        await Task.Delay(2000);
                        if ((!isAD_HOCShowed) && (!isExiting))
                        {
                            isExiting = true;
                            LogUtil.Logger.Info("adhoc_singleDevice timeout, exit application");
                            Environment.Exit(0);
                        }
                    });
                    break;
                default:
                    // A missing or unknown cmd is logged and ends the process.
                    LogUtil.Logger.Info($"Invalid command cmd: {cmd}");
                    Environment.Exit(0);
                    break;
            }
        }

        /// <summary>
        /// Builds and shows the toast with a Start or EnabledBt button and one delay button. It
        /// reports Show telemetry, then after 500 ms reports through PipeSend whether the toast
        /// failed, and exits if it did.
        /// </summary>
        public static void OOBEToast(bool isBluetoothEnabled, int DelayButtonIndex)
        {
            try
            {
                string StartedAction = isBluetoothEnabled ? "Start" : "EnabledBt";

                string contentText = LanguageManager.Instance[isBluetoothEnabled ? "StartedWindow.Content" : "StartedWindow.ContentGetStarted"];

                string startButtonText = LanguageManager.Instance[isBluetoothEnabled ? "StartedWindow.StartedButton1" : "StartedWindow.StartedButton2"];

                string delayButtonContent;
                string delayButtonAction;
                // An index outside 1 to 3 falls back to the Dismiss button.
                if (DelayButtonConfigs.TryGetValue(DelayButtonIndex, out var config))
                {
                    delayButtonContent = LanguageManager.Instance[config.ContentKey];
                    delayButtonAction = config.ActionValue;
                }
                else
                {
                    delayButtonContent = LanguageManager.Instance["StartedWindow.DelayButton3"];
                    delayButtonAction = "Dismiss";
                }

                var toastContent = new ToastContentBuilder()
                    .AddText(LanguageManager.Instance["StartedWindow.MainTitle"])
                    .AddText(contentText)
                    .AddButton(new ToastButton()
                        .SetContent(startButtonText)
                        .AddArgument("action", StartedAction ?? ""))
                    .AddButton(new ToastButton()
                        .SetContent(delayButtonContent)
                        .AddArgument("action", delayButtonAction ?? ""))
                    .SetToastDuration(ToastDuration.Long)
                    .GetToastContent()
                    .GetXml();

                // The fixed Tag and Group identify this toast, so showing it again with the same
                // values replaces the earlier one.
                var toast = new Windows.UI.Notifications.ToastNotification(toastContent)
                {
                    Tag = Instance.Tag,
                    Group = Instance.Group
                };

                // On dismissal it waits 300 ms, reports the close with click value 0, and ends the
                // process.
                toast.Dismissed += (s, res) =>
                {
                    Task.Delay(300).ContinueWith(_ =>
                    {
                        LogUtil.Logger.Info("Toast Dismissed: " + res.Reason.ToString());
                        PipeSend.StartedWindowClose(isBluetoothEnabled);
                        EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object> { { "Features.HardwareSettings.TaptopairOOBEClick", 0 } });
                        Environment.Exit(0);
                    });
                };

                // The Failed handler writes this flag, and it is read 500 ms after Show. A failure
                // raised after that point is not reported through ToastDisplayResults.
                bool isFailed = false;
                toast.Failed += (s, res) =>
                {
                    isFailed = true;
                    LogUtil.Logger.Error("ToastShow error:" + res.ErrorCode.Message);
                };

                ToastNotificationManagerCompat.CreateToastNotifier().Show(toast);

                LogUtil.Logger.Info($"ToastShow");
                // Reports DelayButtonIndex - 1, so the value is 0 for the 2h button, 1 for 24h and
                // 2 for Dismiss.
                EventBus.Instance.TelemetryLoggerReport("Show", new Dictionary<string, object> { { "Features.HardwareSettings.TaptopairOOBEShow", DelayButtonIndex - 1 } });
                Task.Run(async () =>
                {
                    await Task.Delay(500);
                    PipeSend.ToastDisplayResults(isBluetoothEnabled, isFailed);
                    if (isFailed)
                    {
                        Environment.Exit(0);
                    }
                });
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"ToastShowFail" + ex.Message);
                // Any exception while building or showing the toast ends the process.
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Handles a click on the toast or on one of its buttons. The Bluetooth state is queried
        /// before dispatching, and the button's action then decides the next step.
        /// </summary>
        public void Toast_Activated(ToastNotificationActivatedEventArgsCompat toastArgs)
        {
            var isBluetoothEnabled = false;
            try
            {
                LogUtil.Logger.Info($"ToastArgs.Argument" + toastArgs.Argument);
                var args = toastArgs.Argument;
                ToastArguments parsed = ToastArguments.Parse(args);
                string BluetoothStatusJsonPayload = PipeSend.GetBluetoothStatus("get_pcbtadapter_switch");
                if (string.IsNullOrEmpty(BluetoothStatusJsonPayload))
                {
                    // An empty pipe reply returns without acting on the click.
                    return;
                }
                else
                {
                    try
                    {
                        var root = JObject.Parse(BluetoothStatusJsonPayload);
                        var payload = root["payload"]?.ToString();
                        // The payload is itself a JSON string and is parsed a second time. Only a
                        // btadapter_status of "2" counts as enabled; a missing value or a parse
                        // error leaves it false.
                        var status = (payload is not null && payload.Length > 0)
                             ? (JObject.Parse(payload)?["btadapter_status"]?.ToString()) : null;
                        if (!string.IsNullOrEmpty(status))
                        {
                            isBluetoothEnabled = status == "2";
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error("Check the Bluetooth status Erroe: " + ex.Message);
                    }
                }

                // Queued at Background priority on the dispatcher, because the handlers below open
                // windows and shut down the application.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (ToastWakeUp)
                    {
                        // Initialization returned before sending LinkSuccessful in a
                        // toast-launched process, so it is sent here with a cmd derived from the
                        // current Bluetooth state.
                        PipeSend.LinkSuccessful(isBluetoothEnabled ? "oobe_getstarted" : "oobe_getStartedEnableBtAdap");
                    }
                    if (parsed.TryGetValue("action", out var action))
                    {
                        // Clears every toast of this app from the notification history once a
                        // button action is handled.
                        ToastNotificationManagerCompat.History.Clear();
                        if (action == "Start")
                        {
                            LogUtil.Logger.Info($"CurrentBluetoothStatus: {isBluetoothEnabled}");
                            // Start with Bluetooth now off asks for enabling instead of opening
                            // the pairing window.
                            if (!isBluetoothEnabled)
                            {
                                PipeSend.StartedWindowEnableBT();
                            }
                            else
                            {
                                PipeSend.StartedWindowStarted();
                                WindowManager.OpenWindow(new TapToPair());
                                EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object> { { "Features.HardwareSettings.TaptopairOOBEClick", 1 } });
                            }
                        }
                        else if (action == "EnabledBt")
                        {
                            PipeSend.StartedWindowEnableBT();
                            EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object> { { "Features.HardwareSettings.TaptopairOOBEClick", 4 } });
                        }
                        else
                        {
                            // Example: the "2h" action gives remindme index 1 and click value 2,
                            // "24h" gives 2 and 3, and "Dismiss" or any other action gives 3 and
                            // 5. Click values 1 and 4 belong to Start and EnabledBt.
                            var (remindmeIndex, DelayButtonIndex) = action switch
                            {
                                "2h" => (1, 2),
                                "24h" => (2, 3),
                                _ => (3, 5)
                            };
                            // Runs on a worker thread and is waited for, so Shutdown on the next
                            // lines cannot end the process before it completes.
                            Task.Run(() => { PipeSend.StartedWindowreMindmeButton(isBluetoothEnabled, remindmeIndex); }).Wait();
                            LogUtil.Logger.Info($"Shutdown: {isBluetoothEnabled} {remindmeIndex}");
                            EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object> { { "Features.HardwareSettings.TaptopairOOBEClick", DelayButtonIndex } });
                            // Shutdown runs only after the reminder has been sent and the
                            // telemetry reported.
                            Application.Current.Shutdown();
                        }
                    }
                    else
                    {
                        // A click on the toast body carries no action and is handled like the
                        // EnabledBt button, with the same click value 4.
                        LogUtil.Logger.Info("ToastArgs no action");
                        PipeSend.StartedWindowEnableBT();
                        EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object> { { "Features.HardwareSettings.TaptopairOOBEClick", 4 } });
                    }
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Toast_Activated Error: " + ex);
            }
        }

        private void ThemeAndLanguage()
        {
            // The discard forces ThemeChangeListener's instance to be created. The keyword map is
            // filled before LoadLanguage and keeps whatever text LanguageManager returns at that
            // moment until Initialize is called again.
            _ = ThemeChangeListener.Instance;
            ThemeManager.ApplyTheme();
            AccessibleImageMapInitializer.Initialize();
            LanguageManager.Instance.LoadLanguage();
        }

        /// <summary>
        /// Uses reflection on non-public InputManager members to drop every tablet device from
        /// WPF's stylus handling. Each OnTabletRemoved(0) call removes the first device, and the
        /// loop repeats until Tablet.TabletDevices is empty. Nothing happens when there are no
        /// devices or when StylusLogic is null.
        /// </summary>
        public static void DisableWPFTabletSupport()
        {
            var devices = Tablet.TabletDevices;
            if (devices.Count > 0)
            {
                object inputManager = typeof(InputManager).InvokeMember("StylusLogic", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.GetProperty, null, InputManager.Current, null);
                if (inputManager != null)
                {
                    Type inputType = inputManager.GetType();
                    while (devices.Count > 0)
                    {
                        inputType.InvokeMember("OnTabletRemoved", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.InvokeMethod, null, inputManager, new object[] { (uint)0 });
                    }
                }
            }
        }
    }
}
