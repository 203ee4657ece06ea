/*
 * Coordinates Wi-Fi security assessment for the current user and hands the results to a
 * notification and user-data manager. A lazily created singleton reads settings and policy from a
 * state agent and gates scanning on them through AllowScanWifi. It turns scan results into
 * localized assessment and history objects, and raises events when the state, the history or the
 * assessment list changes. `_currentNetworkSsid` ties the connect, disconnect and scan-result
 * handlers together, and `_oldWiFiSecurityState` is the baseline that state-change detection
 * compares against. It also answers toast clicks, records telemetry events, and runs a timer that
 * re-shows a promotional toast at most once per calendar day.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.RegistryUtil;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using System.Diagnostics;
using RenveVel.Model.MessageHistory;
using RenveVel.Model;
using RenveVel.Model.NetworkHistory;
using RenveVel.PayloadTypes;
using RenveVel.Services;
using RenveVel.Utilities;
using Network = RenveVel.Model.NetworkHistory.Network;

namespace RenveVel
{
    /// <summary>
    /// Reached only through Instance, because the constructor is private. All public entry points
    /// run on the callers' threads. Shared fields are locked only in GetWlanResult and
    /// HandleStateChangeEvent.
    /// </summary>
    public class WiFiSecurityAgent
    {
        #region 1. Members

        // Instances
        private static WiFiSecurityAgent gWifiSecurityAgent = null;
        /// <summary>
        /// Guards the first construction in Instance, so two threads racing on first access build
        /// only one agent.
        /// </summary>
        private static object gLockObj = new object();
        /// <summary>
        /// These collaborators are assigned once, inside the constructor's try block. If that block
        /// fails early, they stay null and later calls on them throw.
        /// </summary>
        private INotificationAndUserDataManager _notificationAndUserDataManager;
        private Services.INotificationAgent _notificationAgent;
        private IStringResourceAgent _stringResourceAgent;
        private IUserDataAgent _userDataAgent;
        /// <summary>
        /// Every state property below reads through this agent on each access. No value is cached
        /// in this class.
        /// </summary>
        private IStateAgent _stateAgent;
        private ISmartSwitchAgent _smartSwitchAgent;

        // Events
        public event EventHandler<WiFiSecurityStateEventArgs> WiFiSecurityStateChanged;
        /// <summary>
        /// Raised with null EventArgs (Invoke(this, null)), so subscribers must not read the
        /// argument. It fires after a connect, after a new scan result is recorded and after a
        /// state change.
        /// </summary>
        public event EventHandler WiFiHistoryChanged;
        /// <summary>
        /// Also raised with null arguments. It signals that GetNetworkAssessmentListAsync may now
        /// return a different list.
        /// </summary>
        public event EventHandler WiFiAssessmentChanged;

        // Notification Listener
        private WiFiSecurityState _oldWiFiSecurityState = null;

        // Detect WiFi Connection
        private string _currentNetworkSsid = string.Empty;

        // Dispatch Notification Event
        private Network _previousScannedNetwork = new Network();

        // Power Event
        private IntPtr _registrationHandle;
        /// <summary>
        /// Native registration data for suspend and resume notifications. It lives in a field so
        /// the registration record stays reachable while the registration is active.
        /// </summary>
        private PInvokeHelperNativeMethods.DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS _recipient;
        /// <summary>
        /// The delegate whose function pointer is handed to native code. It must stay referenced
        /// for as long as the registration lasts, or the garbage collector may reclaim it and leave
        /// the pointer dangling.
        /// </summary>
        private PInvokeHelperNativeMethods.DeviceNotifyCallbackRoutine _deviceNotifyCallback;

        // Lock
        private object _lockObj_oldWiFiSecurityState;
        private object _lockObj_operationCoronetSDK;
        /// <summary>
        /// Taken by GetWlanResult, so only one blocking scan and its handling run at a time, even
        /// when several connect events start background tasks together.
        /// </summary>
        private object _lockObj_handleWlanResult;

        // LastConnectedNetwork
        private NetworkAssessment _lastConnectedNetwork;
        private DateTime _lastConnectedNetworkUpdateTime;

        // LastUnconnectedUpdateTime
        private DateTime _lastUnconnectedUpdateTime;

        // PopupLearnMoreToast
        private DateTime _lastTimeClickPromoteToastContent = DateTime.MinValue;
        /// <summary>
        /// The click timestamps, together with the field above and the pair below, act as one-shot
        /// flags. HandleNotificationEvent sets them to DateTime.Now when a promote toast is
        /// clicked. SetWiFiSecurityStateAsync reports and clears one of them per call.
        /// DateTime.MinValue means nothing is pending.
        /// </summary>
        private DateTime _lastTimeClickPromoteToastOpenButton = DateTime.MinValue;

        // PopupLearnMore2Toast
        private DateTime _lastTimeClickPromote2ToastContent = DateTime.MinValue;
        /// <summary>
        /// The same one-shot flags for the second promote toast. They are consumed after the first
        /// toast's flags in SetWiFiSecurityStateAsync's priority order.
        /// </summary>
        private DateTime _lastTimeClickPromote2ToastOpenButton = DateTime.MinValue;
        /// <summary>
        /// Created anew by each call to PopupPromoteToastIfNecessary. TimerElapsed keeps
        /// rescheduling it by rewriting its Interval.
        /// </summary>
        private System.Timers.Timer _promoteToastTimer = null;

        // Exit Process
        private int _wifiConnectionCheckCount = 0;
        /// <summary>
        /// A fixed value of 5 minutes, exposed to the host.
        /// </summary>
        public int KeepAliveInMinutes => 5;
        static TimeSpan gMinTimeSpanToFilterOutUnstableConnection = TimeSpan.FromSeconds(3);

        #endregion

        #region 4. Properties

        /// <summary>
        /// Writing this property goes through the state agent, which may raise
        /// UserPreferenceChanged. That event is handled by HandleStateChangeEvent.
        /// </summary>
        private bool UserPreference
        {
            get => _stateAgent.GetUserPreference();
            set => _stateAgent.SetUserPreference(value);
        }

        private bool HasEverUsed => _stateAgent.GetHasEverUsed();

        private bool SystemPolicy => _stateAgent.GetPolicy();

        /// <summary>
        /// True only when the OS requires location access and at least one of the four location
        /// switches is off. For example, LocationService, AppsAccessLocation and
        /// VantageAppsAccessLocation on, with DesktopAppsAccessLocation off, makes the conjunction
        /// false, so this returns true.
        /// </summary>
        private bool RequireLocationPermission
        {
            get
            {
                // When the OS does not require location permission, the four switches are never
                // read and no permission is demanded.
                if (!_stateAgent.IsWindowsOSRequired())
                {
                    return false;
                }

                var state = _stateAgent.GetLocationServiceState();
                return !(state.LocationService && state.AppsAccessLocation && state.DesktopAppsAccessLocation && state.VantageAppsAccessLocation);
            }
        }

        /// <summary>
        /// Each read runs a fresh WMI query and also writes the result to the registry. Callers
        /// that read it several times repeat both steps. Any exception is logged and the property
        /// reports false.
        /// </summary>
        private bool IsSupported
        {
            get
            {
                bool isSupported = false;

                try
                {
                    // The local machine's StandardCimv2 namespace, which holds the MSFT_NetAdapter
                    // class queried next.
                    ManagementScope scope = new ManagementScope(@"\\.\ROOT\StandardCimv2");
                    ObjectQuery query = new ObjectQuery("SELECT * FROM MSFT_NetAdapter Where InterfaceType=71 and NdisPhysicalMedium=9");
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                    {
                        using (ManagementObjectCollection collection = searcher.Get())
                        {
                            // One matching adapter is enough. Zero matches leaves isSupported
                            // false.
                            if (collection.Count > 0)
                            {
                                isSupported = true;
                            }
                        }
                    }

                    // Runs only after a successful query. If the query throws, control jumps to
                    // the catch, and the registry keeps its previous value while the property
                    // returns false.
                    UpdateIsSupportToRegistry(isSupported);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Warn($"query wmi wifi adapter error: {ex.Message}");
                }

                return isSupported;
            }
        }

        private bool IsEnabled => _stateAgent.GetEnabled();

        /// <summary>
        /// The &amp;&amp; operators short-circuit left to right. When UserPreference or
        /// SystemPolicy is false, the WMI query and registry write inside IsSupported are skipped.
        /// All five conditions must hold for any scanning path in this class to run, e.g.
        /// preference on, policy on, adapter found, enabled, and no missing location permission.
        /// </summary>
        private bool AllowScanWifi => UserPreference && SystemPolicy && IsSupported && IsEnabled && !RequireLocationPermission;

        #endregion
        
        #region 5. Constructor

        /// <summary>
        /// The four null checks run before the try and throw ArgumentNullException.
        /// notificationAgent and smartSwitchAgent are not checked here. Everything from the data
        /// folder onward is inside a try that only logs, so a failure there still yields an
        /// instance, possibly with some fields unassigned.
        /// </summary>
        private WiFiSecurityAgent(IUserDataAgent userDataAgent,
            INotificationAndUserDataManager notificationAndUserDataManager,
            Services.INotificationAgent notificationAgent,
            IStringResourceAgent stringResourceAgent,
            ISmartSwitchAgent smartSwitchAgent,
            IStateAgent stateAgent)
        {
            LogUtil.Logger.Info("WiFiSecurityAgent constructor start!");
            if (userDataAgent == null)
            {
                LogUtil.Logger.Error("WiFiSecurityAgent constructor found userDataAgent is null");
                throw new ArgumentNullException(nameof(userDataAgent));
            }

            if (notificationAndUserDataManager == null)
            {
                LogUtil.Logger.Error("WiFiSecurityAgent constructor found notificationAndUserDataManager is null");
                throw new ArgumentNullException(nameof(notificationAndUserDataManager));
            }

            if (stringResourceAgent == null)
            {
                LogUtil.Logger.Error("WiFiSecurityAgent constructor found stringResourceAgent is null");
                throw new ArgumentNullException(nameof(stringResourceAgent));
            }

            if (stateAgent == null)
            {
                LogUtil.Logger.Error("WiFiSecurityAgent constructor found stateAgent is null");
                throw new ArgumentNullException(nameof(stateAgent));
            }

            // Any exception from here to the end of the block is logged and swallowed. Steps after
            // the failing line, such as the power registration or the switch setup, are then
            // silently skipped.
            try
            {
                // Ensures the plugin data folder exists before any collaborator writes to it.
                // CreateDirectory also succeeds if the folder appeared in between.
                if (!Directory.Exists(PluginConstants.Get.DataFolder))
                {
                    Directory.CreateDirectory(PluginConstants.Get.DataFolder);
                }

                _userDataAgent = userDataAgent;
                _notificationAndUserDataManager = notificationAndUserDataManager;
                _notificationAgent = notificationAgent;
                _stringResourceAgent = stringResourceAgent;
                _stateAgent = stateAgent;
                _smartSwitchAgent = smartSwitchAgent;

                // The locks are created here rather than at declaration. They exist only if
                // execution reaches this line inside the try.
                _lockObj_oldWiFiSecurityState = new object();
                _lockObj_operationCoronetSDK = new object();
                _lockObj_handleWlanResult = new object();

                // A placeholder last-connected network: empty name, connected, Green level with
                // empty text, no reasons, and empty time. Its update times start at
                // DateTime.MinValue.
                _lastConnectedNetwork = new NetworkAssessment(string.Empty, true, new Tuple<AssessmentLevel, string>(AssessmentLevel.Green, string.Empty), new List<Tuple<Explanation, string>>(), string.Empty);
                _lastConnectedNetworkUpdateTime = DateTime.MinValue;
                _lastUnconnectedUpdateTime = DateTime.MinValue;

                // All five state-agent events share one handler, which rebuilds the full state and
                // compares it field by field. Which event fired does not matter.
                _stateAgent.UserPreferenceChanged += StateAgent_StateChanged;
                _stateAgent.EnabledChanged += StateAgent_StateChanged;
                _stateAgent.PolicyChanged += StateAgent_StateChanged;
                _stateAgent.LocationServiceStateChanged += StateAgent_StateChanged;
                _stateAgent.SwitchStatusChanged += StateAgent_StateChanged;

                // Takes the baseline for change detection. It must run after _stateAgent is
                // assigned, because every property reads through it. The task is already
                // completed, so Result does not block. Any state event that arrives between the
                // subscriptions above and this line finds a null baseline and is treated as a
                // change.
                _oldWiFiSecurityState = GetWiFiSecurityStateAsync().Result;

                // Creates the per-user registry key only when opening it returns null, so an
                // existing key and its values are left as they are.
                if (Registry.CurrentUser.OpenSubKey(PluginConstants.Get.WiFiSecurityRegistryKey) == null)
                {
                    Registry.CurrentUser.CreateSubKey(PluginConstants.Get.WiFiSecurityRegistryKey);
                }

                LogUtil.Logger.Info("Start register of Power Event notification");

                // The suspend/resume registration is made only when ArchitectureInfo.IsArm64() is
                // false. On Arm64 no power callback is installed.
                if (!ArchitectureInfo.IsArm64())
                {
                    RegisterPowerNotificationEvent();
                }

                LogUtil.Logger.Info("End register of Power Event notification");

                // The manager calls this handler to ask whether the second promote toast should be
                // shown. The handler returns a bool instead of acting itself.
                _notificationAndUserDataManager.NeedToPopupPromote2Toast += NotificationAndUserDataManager_NeedToPopupPromote2Toast;

                // The switch is enabled first. The actual switch status is then set to the same
                // formula HandleStateChangeEvent uses later: scanning allowed and the stored
                // switch status on.
                _smartSwitchAgent.SetEnableSwitch(true);
                bool preValue = AllowScanWifi && _stateAgent.GetSwitchStatus();
                _smartSwitchAgent.SetActualSwitchStatus(preValue);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Initialize WiFiSecurityAgent got error: {e.Message}");
            }

            // A fallback version string. The null-conditional chain below can still set version to
            // null without throwing, and that null is passed on to the event.
            string version = "0.0.0.0";
            try
            {
                version = typeof(WiFiSecurityAgent).Assembly?.GetName()?.Version?.ToString();
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Info($"exception:{exception.Message}");
            }

            // Logged even when the try above failed. The last argument is the first 8 hex digits
            // of a new Guid in upper case, for example "3F2A9C1B", so each construction carries
            // its own short random tag.
            UserEvent getEnvInfoEvent = EventFactory.CreateGetEnvInfoEvent(
                version,
                Process.GetCurrentProcess().ProcessName,
                Guid.NewGuid().ToString().Substring(0, 8).ToUpper());
            EventLogger.Instance.Log(getEnvInfoEvent);

            LogUtil.Logger.Info("WiFiSecurityAgent constructor finished!");
        }

        /// <summary>
        /// Uses double-checked locking: the unlocked null test keeps later reads lock-free, and the
        /// second test inside the lock prevents a second construction. If the constructor throws,
        /// the field stays null and the next access tries again.
        /// </summary>
        public static WiFiSecurityAgent Instance
        {
            get
            {
                if (gWifiSecurityAgent == null)
                {
                    lock (gLockObj)
                    {
                        if (gWifiSecurityAgent == null)
                        {
                            // The concrete collaborators are wired here. Three come from their own
                            // singletons and three are created fresh.
                            gWifiSecurityAgent = new WiFiSecurityAgent(
                                UserDataAgent.Instance,
                                NotificationAndUserDataManager.Instance,
                                new NotificationAgent(),
                                new PluginStringResourceAgent(),
                                new SmartSwitchAgent(),
                                StateAgent.Instance);
                        }
                    }
                }

                return gWifiSecurityAgent;
            }
        }
        #endregion

        #region 6. APIs

        /// <summary>
        /// Routes a toast action by comparing its notification id with six known ids through
        /// GuidEquals. Within a branch, the first matching "choice=" substring decides the choice,
        /// so the order of the Contains checks matters. Each known id logs a Message-Clicked event.
        /// Every call, including one with an unknown id, ends with a Receive-MessageAction event
        /// timed from start.
        /// </summary>
        public void HandleNotificationEvent(NotificationAction action)
        {
            DateTime start = DateTime.Now;
            LogUtil.Logger.Info($"Received message id = [{action.NotificationID}] plugin = [{action.PluginName}] arg = [{action.NotificationArguments}]");
            // For the green toast, the click is only recorded. No state or history changes.
            if (action.NotificationID.GuidEquals(PluginConstants.Get.NotificationIDGreenNetworkConnected))
            {
                string choice = string.Empty;
                // This is a plain substring test. Any argument text containing "choice=content"
                // anywhere selects that choice.
                if (action.NotificationArguments.Contains("choice=content"))
                {
                    choice = "content";
                }
                else if (action.NotificationArguments.Contains("choice=ok"))
                {
                    choice = "ok";
                }

                UserEvent clickedEvent = EventFactory.CreateTaskActionEvent(
                    "Message-Clicked",
                    "event",
                    $"{action.NotificationID}",
                    $"{choice}",
                    0.ToString(),
                    string.Empty,
                    $"{(DateTime.Now - start).TotalSeconds}");
                EventLogger.Instance.Log(clickedEvent);
            }
            else if (action.NotificationID.GuidEquals(PluginConstants.Get.NotificationIDYellowNetworkConnected))
            {
                string choice = string.Empty;
                // For the yellow toast, both "content" and "change" open the change-network URL.
                // "cancel" instead marks the latest yellow record of that network as ignored.
                if (action.NotificationArguments.Contains("choice=content"))
                {
                    // Process.Start runs on a new thread, so this handler returns without waiting
                    // for the URL handler to launch.
                    var thread = new Thread(() =>
                    {
                        Process.Start(PluginConstants.Get.URLProtocolToChangeNetworkConnection);
                    });
                    thread.Start();
                    choice = "content";
                }
                else if (action.NotificationArguments.Contains("choice=change"))
                {
                    var thread = new Thread(() =>
                    {
                        Process.Start(PluginConstants.Get.URLProtocolToChangeNetworkConnection);
                    });
                    thread.Start();
                    choice = "change";
                }
                else if (action.NotificationArguments.Contains("choice=cancel"))
                {
                    // The cancel path extracts the network name from the argument text and finds
                    // its stored message history.
                    choice = "cancel";
                    // Group 1 is greedy, so an SSID that itself contains "&plugin=RenveVel" is
                    // still captured as far as the last occurrence. The SSID is compared exactly
                    // as it appears, with no URL decoding.
                    string pattern = "PARAM\\?choice=cancel&network=(.+)&plugin=RenveVel";
                    Regex rgx = new Regex(pattern);
                    MatchCollection mc = rgx.Matches(action.NotificationArguments);
                    // With no match, the argument text is logged as an error and no history is
                    // touched. Only the Message-Clicked event below records the click.
                    if (mc.Count > 0)
                    {
                        if (mc[0].Groups.Count == 2)
                        {
                            string wifiName = mc[0].Groups[1].Value;
                            // The whole history is loaded and saved back, so this change rewrites
                            // the stored file rather than one record. The first network whose SSID
                            // matches exactly, case-sensitive, is the one updated.
                            var messageHistory = _userDataAgent.GetMessageHistory();
                            var network = messageHistory.Networks.FirstOrDefault(x => x.Ssid == wifiName);
                            if (network != null)
                            {
                                // FindAll never returns null; it returns an empty list, and then
                                // LastOrDefault() gives null and nothing is marked.
                                var records = network.Records.FindAll(x => x.Level.Value == AssessmentLevel.Yellow);
                                if (records != null)
                                {
                                    // Records with no No value sort first, so LastOrDefault()
                                    // picks the yellow record with the highest number; that is the
                                    // alert being answered.
                                    records.Sort((x, y) =>
                                    {
                                        if (!x.No.HasValue && !y.No.HasValue) return 0;
                                        if (!x.No.HasValue) return -1;
                                        if (!y.No.HasValue) return 1;
                                        return x.No.Value.CompareTo(y.No.Value);
                                    });

                                    var record = records.LastOrDefault();
                                    if (record != null)
                                    {
                                        // Only the single newest yellow record changes. Older
                                        // yellow records of the same network keep their previous
                                        // action.
                                        record.Action = MessageAction.Ignore;
                                        _userDataAgent.SaveMessageHistory(messageHistory);
                                    }
                                }
                            }
                        }
                        else
                        {
                            LogUtil.Logger.Info($"unexpected match result,{Environment.NewLine}pattern [{pattern}]{Environment.NewLine}input [{action.NotificationArguments}]");
                        }
                    }
                    else
                    {
                        // The error level for a non-match matches the trust branch below.
                        LogUtil.Logger.Error($"unexpected match result,{Environment.NewLine}pattern [{pattern}]{Environment.NewLine}input [{action.NotificationArguments}]");
                    }
                }

                UserEvent clickedEvent = EventFactory.CreateTaskActionEvent(
                    "Message-Clicked",
                    "event",
                    $"{action.NotificationID}",
                    $"{choice}",
                    0.ToString(),
                    string.Empty,
                    $"{(DateTime.Now - start).TotalSeconds}");
                EventLogger.Instance.Log(clickedEvent);
            }
            else if (action.NotificationID.GuidEquals(PluginConstants.Get.NotificationIDRedNetworkConnected))
            {
                string choice = string.Empty;
                // For the red toast, "change" only records the choice. "trust" marks the newest
                // red record of the named network as trusted and saves the history.
                if (action.NotificationArguments.Contains("choice=change"))
                {
                    choice = "change";
                }
                else if (action.NotificationArguments.Contains("choice=trust"))
                {
                    choice = "trust";
                    // The capture group here is greedy, as in the cancel pattern, and the SSID is
                    // used exactly as it appears in the arguments.
                    string pattern = "PARAM\\?choice=trust&network=(.+)&plugin=RenveVel";
                    Regex rgx = new Regex(pattern);
                    MatchCollection mc = rgx.Matches(action.NotificationArguments);
                    if (mc.Count > 0)
                    {
                        if (mc[0].Groups.Count == 2)
                        {
                            string wifiName = mc[0].Groups[1].Value;
                            var messageHistory = _userDataAgent.GetMessageHistory();
                            var network = messageHistory.Networks.FirstOrDefault(x => x.Ssid == wifiName);
                            if (network != null)
                            {
                                // Same selection rule as the yellow branch, but limited to red
                                // records. After the sort, records with a No value come last in
                                // ascending order.
                                var records = network.Records.FindAll(x => x.Level.Value == AssessmentLevel.Red);
                                if (records != null)
                                {
                                    records.Sort((x, y) =>
                                    {
                                        if (!x.No.HasValue && !y.No.HasValue) return 0;
                                        if (!x.No.HasValue) return -1;
                                        if (!y.No.HasValue) return 1;
                                        return x.No.Value.CompareTo(y.No.Value);
                                    });

                                    var record = records.LastOrDefault();
                                    if (record != null)
                                    {
                                        // Trust is written only to the newest red record. If the
                                        // network has no red record, LastOrDefault yields null and
                                        // nothing is saved.
                                        record.Action = MessageAction.Trust;
                                        _userDataAgent.SaveMessageHistory(messageHistory);
                                    }
                                }
                            }
                        }
                        else
                        {
                            LogUtil.Logger.Info($"unexpected match result,{Environment.NewLine}pattern [{pattern}]{Environment.NewLine}input [{action.NotificationArguments}]");
                        }
                    }
                    else
                    {
                        LogUtil.Logger.Error($"unexpected match result,{Environment.NewLine}pattern [{pattern}]{Environment.NewLine}input [{action.NotificationArguments}]");
                    }
                }

                UserEvent clickedEvent = EventFactory.CreateTaskActionEvent(
                    "Message-Clicked",
                    "event",
                    $"{action.NotificationID}",
                    $"{choice}",
                    0.ToString(),
                    string.Empty,
                    $"{(DateTime.Now - start).TotalSeconds}");
                EventLogger.Instance.Log(clickedEvent);
            }
            else if (action.NotificationID.GuidEquals(PluginConstants.Get.NotificationIDPromoteToEnable))
            {
                // For the first promote toast, "content" and "open" store a timestamp.
                // SetWiFiSecurityStateAsync reports and clears it on its next call. "no" only
                // records the choice.
                string choice = string.Empty;
                if (action.NotificationArguments.Contains("choice=content"))
                {
                    choice = "content";
                    _lastTimeClickPromoteToastContent = DateTime.Now;
                }
                else if(action.NotificationArguments.Contains("choice=open"))
                {
                    choice = "open";
                    _lastTimeClickPromoteToastOpenButton = DateTime.Now;
                }
                else if (action.NotificationArguments.Contains("choice=no"))
                {
                    choice = "no";
                }

                // The event carries the configured id constant, not the incoming id text. The two
                // match by GuidEquals, but their string forms may differ.
                UserEvent clickedEvent = EventFactory.CreateTaskActionEvent(
                    "Message-Clicked",
                    "event",
                    $"{PluginConstants.Get.NotificationIDPromoteToEnable}",
                    $"{choice}",
                    0.ToString(),
                    string.Empty,
                    $"{(DateTime.Now - start).TotalSeconds}");
                EventLogger.Instance.Log(clickedEvent);
            }
            else if (action.NotificationID.GuidEquals(PluginConstants.Get.NotificationIDPromoteToEnable2))
            {
                // This branch mirrors the first promote toast. It fills the second toast's pair of
                // timestamp fields.
                string choice = string.Empty;
                if (action.NotificationArguments.Contains("choice=content"))
                {
                    choice = "content";
                    _lastTimeClickPromote2ToastContent = DateTime.Now;
                }
                else if (action.NotificationArguments.Contains("choice=open"))
                {
                    choice = "open";
                    _lastTimeClickPromote2ToastOpenButton = DateTime.Now;
                }
                else if (action.NotificationArguments.Contains("choice=no"))
                {
                    choice = "no";
                }

                UserEvent clickedEvent = EventFactory.CreateTaskActionEvent(
                    "Message-Clicked",
                    "event",
                    $"{action.NotificationID}",
                    $"{choice}",
                    0.ToString(),
                    string.Empty,
                    $"{(DateTime.Now - start).TotalSeconds}");
                EventLogger.Instance.Log(clickedEvent);
            }
            else if (action.NotificationID.GuidEquals(PluginConstants.Get.NotificationIDTurnedOffAlert))
            {
                // For the turned-off alert, "content" and "reenable" both try to switch the user
                // preference back on. "no" only records the choice.
                string choice = string.Empty;
                if (action.NotificationArguments.Contains("choice=content") || action.NotificationArguments.Contains("choice=reenable"))
                {
                    if (action.NotificationArguments.Contains("choice=content"))
                    {
                        choice = "content";
                    }
                    else if (action.NotificationArguments.Contains("choice=reenable"))
                    {
                        choice = "reenable";
                    }

                    // The returned state re-reads UserPreference from the state agent after the
                    // write. This test checks whether the write took effect. A null value counts
                    // as failure, because == true is false for null.
                    if (SetWiFiSecurityStateAsync(new WiFiSecurityState { UserPreference = true }).Result.UserPreference == true)
                    {
                        LogUtil.Logger.Info("successfully set WiFi security user preference to true and record turned off alter toast clicked metrics!");
                    }
                    else
                    {
                        // When the preference did not come out as true, the user is sent to the
                        // enable page instead. Unlike the yellow branch, Process.Start runs on
                        // this thread.
                        Process.Start(PluginConstants.Get.URLProtocolToEnableWiFiSecurity);
                        LogUtil.Logger.Info("successfully navigate user to WiFi security enable page and record turned off alter toast clicked metrics!");
                    }
                }
                else if (action.NotificationArguments.Contains("choice=no"))
                {
                    choice = "no";
                }

                UserEvent clickedEvent = EventFactory.CreateTaskActionEvent(
                    "Message-Clicked",
                    "event",
                    $"{action.NotificationID}",
                    $"{choice}",
                    0.ToString(),
                    string.Empty,
                    $"{(DateTime.Now - start).TotalSeconds}");
                EventLogger.Instance.Log(clickedEvent);
            }

            // Logged after any branch, and also for ids matching none of them, so each incoming
            // action yields at least this event.
            UserEvent receiveMessageActionEvent = EventFactory.CreateTaskActionEvent(
                    "Receive-MessageAction",
                    "request",
                    string.Empty,
                    string.Empty,
                    0.ToString(),
                    string.Empty,
                    $"{(DateTime.Now - start).TotalSeconds}");
            EventLogger.Instance.Log(receiveMessageActionEvent);

        }

        /// <summary>
        /// Builds the result synchronously and wraps it in a completed task. With no filter, every
        /// field is filled. With a filter, only the listed keys are filled and the rest keep their
        /// defaults, so an empty array returns an almost blank state. Both location tuples are
        /// filled with Allow in every slot without any query. Asking for IsSupported runs its WMI
        /// query and registry write.
        /// </summary>
        public Task<WiFiSecurityState> GetWiFiSecurityStateAsync(string pfn = "", string[] filter = null)
        {
            WiFiSecurityState state;

            if (filter == null)
            {
                state = new WiFiSecurityState
                {
                    UserPreference = UserPreference,
                    HasEverUsed = HasEverUsed,
                    SystemPolicy = SystemPolicy,
                    IsSupported = IsSupported,
                    IsEnabled = IsEnabled,
                    RequireLocationPermission = RequireLocationPermission,
                    SmartSwitch = _stateAgent.GetSwitchStatus(),
                    LocationPermission = new Tuple<LocationPermission?, LocationPermission?, LocationPermission?, LocationPermission?, LocationPermission?>(
                        LocationPermission.Allow,
                        LocationPermission.Allow,
                        LocationPermission.Allow,
                        LocationPermission.Allow,
                        LocationPermission.Allow),
                    LocationPermissionPerApp = new Tuple<LocationPermission?, LocationPermission?, LocationPermission?>(
                        LocationPermission.Allow,
                        LocationPermission.Allow,
                        LocationPermission.Allow)
                };
            }
            else
            {
                state = new WiFiSecurityState();

                // Array Contains uses exact string equality. A key that differs in case from the
                // contract constant is not recognized.
                if (filter.Contains(ContractConstants.Get.KeyUserPreference))
                {
                    state.UserPreference = UserPreference;
                }

                if (filter.Contains(ContractConstants.Get.KeyHasEverUsed))
                {
                    state.HasEverUsed = HasEverUsed;
                }

                if (filter.Contains(ContractConstants.Get.KeySystemPolicy))
                {
                    state.SystemPolicy = SystemPolicy;
                }

                if (filter.Contains(ContractConstants.Get.KeyIsSupported))
                {
                    state.IsSupported = IsSupported;
                }

                if (filter.Contains(ContractConstants.Get.KeyIsEnabled))
                {
                    state.IsEnabled = IsEnabled;
                }

                if (filter.Contains(ContractConstants.Get.KeyRequireLocationPermission))
                {
                    state.RequireLocationPermission = RequireLocationPermission;
                }

                if (filter.Contains(ContractConstants.Get.KeySmartSwitch))
                {
                    state.SmartSwitch = _stateAgent.GetSwitchStatus();
                }

                if (filter.Contains(ContractConstants.Get.KeyLocationPermission))
                {
                    state.LocationPermission =
                        new Tuple<LocationPermission?, LocationPermission?, LocationPermission?, LocationPermission?, LocationPermission?>(
                        LocationPermission.Allow,
                        LocationPermission.Allow,
                        LocationPermission.Allow,
                        LocationPermission.Allow,
                        LocationPermission.Allow);
                }

                if (filter.Contains(ContractConstants.Get.KeyLocationPermissionPerApp))
                {
                    state.LocationPermissionPerApp =
                        new Tuple<LocationPermission?, LocationPermission?, LocationPermission?>(
                        LocationPermission.Allow,
                        LocationPermission.Allow,
                        LocationPermission.Allow);
                }
            }

            return Task.FromResult<WiFiSecurityState>(state);
        }

        /// <summary>
        /// Only UserPreference and SmartSwitch from the input are applied, and only when they have
        /// values. Any other field set on the argument is ignored. The returned state is then
        /// re-read from live sources, so it reflects what was actually stored.
        /// </summary>
        public Task<WiFiSecurityState> SetWiFiSecurityStateAsync(WiFiSecurityState state, string pfn = "")
        {
            DateTime start = DateTime.Now;

            // The baseline is captured before any write. A change event raised by the writes may
            // replace _oldWiFiSecurityState in HandleStateChangeEvent, and the captured copy still
            // holds the pre-call values for the telemetry below.
            var oldState = _oldWiFiSecurityState;

            if (state.UserPreference.HasValue)
            {
                UserPreference = state.UserPreference.Value;
            }

            // The switch status is stored in the state agent. HandleStateChangeEvent, if triggered
            // by SwitchStatusChanged, then recomputes the actual switch from it.
            if (state.SmartSwitch.HasValue)
            {
                _stateAgent.SetSwitchStatus(state.SmartSwitch.Value);
            }

            WiFiSecurityState newState = new WiFiSecurityState
            {
                UserPreference = UserPreference,
                HasEverUsed = HasEverUsed,
                SystemPolicy = SystemPolicy,
                IsSupported = IsSupported,
                IsEnabled = IsEnabled,
                RequireLocationPermission = RequireLocationPermission,
                SmartSwitch = _stateAgent.GetSwitchStatus(),
                LocationPermission = new Tuple<LocationPermission?, LocationPermission?, LocationPermission?, LocationPermission?, LocationPermission?>(
                    LocationPermission.Allow,
                    LocationPermission.Allow,
                    LocationPermission.Allow,
                    LocationPermission.Allow,
                    LocationPermission.Allow),
                LocationPermissionPerApp = new Tuple<LocationPermission?, LocationPermission?, LocationPermission?>(
                    LocationPermission.Allow,
                    LocationPermission.Allow,
                    LocationPermission.Allow)
            };

            // Only the first pending click in this fixed order is reported and cleared. For
            // example, if both the content and the open timestamps of the first toast are set,
            // this call reports PromoteToastContentClick and the next call reports
            // PromoteToastOpenButtonClick.
            string param = string.Empty;
            if (_lastTimeClickPromoteToastContent != DateTime.MinValue)
            {
                param = "PromoteToastContentClick";
                _lastTimeClickPromoteToastContent = DateTime.MinValue;
            }
            else if (_lastTimeClickPromoteToastOpenButton != DateTime.MinValue)
            {
                param = "PromoteToastOpenButtonClick";
                _lastTimeClickPromoteToastOpenButton = DateTime.MinValue;
            }
            else if (_lastTimeClickPromote2ToastContent != DateTime.MinValue)
            {
                param = "Promote2ToastContentClick";
                _lastTimeClickPromote2ToastContent = DateTime.MinValue;
            }
            else if (_lastTimeClickPromote2ToastOpenButton != DateTime.MinValue)
            {
                param = "Promote2ToastOpenButtonClick";
                _lastTimeClickPromote2ToastOpenButton = DateTime.MinValue;
            }

            // The requested preference is interpolated from a nullable bool, so a call that did
            // not set it logs an empty string. The description pairs six old fields with the same
            // six new fields through a shared format string.
            UserEvent setStateEvent = EventFactory.CreateTaskActionEvent(
                "Set-State",
                "request",
                param,
                $"{state.UserPreference}",
                0.ToString(),
                string.Format(
                    EventFactory.Constants.TaskResultDescFormatForSetState,
                    oldState.UserPreference,
                    oldState.SystemPolicy,
                    oldState.IsSupported,
                    oldState.IsEnabled,
                    oldState.RequireLocationPermission,
                    oldState.SmartSwitch,
                    newState.UserPreference,
                    newState.SystemPolicy,
                    newState.IsSupported,
                    newState.IsEnabled,
                    newState.RequireLocationPermission,
                    newState.SmartSwitch),
                $"{(DateTime.Now - start).TotalSeconds}");
            EventLogger.Instance.Log(setStateEvent);
            return Task.FromResult(newState);
        }

        /// <summary>
        /// Returns an empty list when scanning is not allowed. Otherwise it blocks on the scan task
        /// and builds one assessment per scanned network. A network is marked connected when its
        /// SSID equals the connected network's SSID.
        /// </summary>
        public Task<List<NetworkAssessment>> GetNetworkAssessmentListAsync()
        {
            DateTime start = DateTime.Now;

            List<NetworkAssessment> result = new List<NetworkAssessment>();

            WlanResult wlanResult = null;

            if (AllowScanWifi)
            {
                // Result blocks the calling thread until the scan task finishes. An exception from
                // the scan surfaces here wrapped in an AggregateException.
                wlanResult = WiFiManager.GetWlanResultAsync().Result;

                LogUtil.Logger.Info($"GetNetworkAssessmentListAsync: Get current connected WiFi is {wlanResult?.Network?.Ssid}");
                foreach (var network in wlanResult?.ScanNetworks ?? new List<Network>())
                {
                    // This comparison is case-sensitive, unlike the case-insensitive SSID check in
                    // HandleWlanResult. Two scan entries with the same SSID would both be marked
                    // connected.
                    var isConnected = wlanResult?.Network?.Ssid == network.Ssid;
                    // Network2NetworkAssessment throws for a network with a null or unmapped
                    // assessment, and that exception ends this whole call.
                    result.Add(Network2NetworkAssessment(network, isConnected));
                }

                // Quality scores are matched to assessments by name, ignoring case. An assessment
                // with no matching item gets 0. If the quality list is null or empty, no score is
                // assigned at all.
                var wifiQuality = _smartSwitchAgent.GetWifiQuality();

                if (wifiQuality?.WifiQualityItems != null && wifiQuality.WifiQualityItems.Count > 0)
                {
                    foreach (var assessment in result)
                    {
                        var wifiQualityItem = wifiQuality.WifiQualityItems.FirstOrDefault(p => string.Equals(p.Name, assessment.WiFiName, StringComparison.OrdinalIgnoreCase));
                        assessment.Score = wifiQualityItem?.Score ?? 0;
                    }
                }
            }

            // The null-conditionals keep this working when scanning was not allowed. The
            // description then reads false, an empty SSID and an empty count.
            string description = string.Format(
                EventFactory.Constants.TaskResultDescFormatForGetNetworkAssessmentList,
                (wlanResult?.Network != null),
                wlanResult?.Network?.Ssid,
                wlanResult?.ScanNetworks?.Count);

            UserEvent task = EventFactory.CreateTaskActionEvent(
                "Get-WiFiAssessment",
                "request",
                string.Empty,
                string.Empty,
                0.ToString(),
                description,
                $"{(DateTime.Now - start).TotalSeconds}");
            EventLogger.Instance.Log(task);

            return Task.FromResult(result);
        }

        /// <summary>
        /// Before listing history, the first call made while scanning is allowed records the
        /// currently connected network if it differs from the tracked SSID. The counter is raised
        /// afterwards, and OnWlanMsmConnected and CheckWiFiConnectionAndRecord raise it too. Once
        /// anything has recorded a connection, this check is skipped for good.
        /// </summary>
        public Task<List<NetworkHistory>> GetNetworkHistoryListAsync(NetworkHistoryFilter filter)
        {
            if (AllowScanWifi)
            {
                if (_wifiConnectionCheckCount == 0)
                {
                    // Reads the connection directly rather than scanning, so no WlanResult
                    // handling or toast follows from here.
                    WlanConnectionInfo wlanConnectionInfo = WiFiNetworks.GetCurrentConnectedNetwork();
                    if (SystemPolicy && wlanConnectionInfo != null)
                    {
                        if (_currentNetworkSsid != wlanConnectionInfo.Ssid)
                        {
                            _currentNetworkSsid = wlanConnectionInfo.Ssid;
                            Assessment? assessment = null;
                            try
                            {
                                // If the assessment throws, it stays null and the network is still
                                // recorded as connected, just without an assessment.
                                assessment = WiFiNetworks.GetCurrentNetworkAccessment(wlanConnectionInfo);
                            }
                            catch
                            {
                                LogUtil.Logger.Info("Got exception when try to get assessment of current network");
                            }
                            _notificationAndUserDataManager.NetworkConnected(wlanConnectionInfo.Ssid, assessment, wlanConnectionInfo.InterfaceGuid);
                            // Interlocked makes the increment atomic, but the zero test above is a
                            // separate read.
                            Interlocked.Increment(ref _wifiConnectionCheckCount);
                        }
                    }
                }
            }

            List<NetworkHistory> result = new List<NetworkHistory>();
            // Each stored network is converted without a try. A network with an assessment outside
            // the known mapping makes Network2NetworkHistory throw and ends the call.
            foreach (var network in _notificationAndUserDataManager.GetNetworkHistory(filter))
            {
                result.Add(Network2NetworkHistory(network));
            }

            // The filter's period type, period number, duplicate flag and the result count go into
            // the telemetry description. This event carries no duration, unlike the others.
            string description = string.Format(
                EventFactory.Constants.TaskResultDescFormatForGetNetworkHistoryList,
                filter.PeriodType,
                filter.PeriodNumber,
                filter.RemoveDuplicate,
                result.Count);
            EventLogger.Instance.Log(EventFactory.CreateTaskActionEvent(
                "Get-WiFiHistory", "request", string.Empty, string.Empty, 0.ToString(), description, string.Empty));

            return Task.FromResult(result);
        }
        /// <summary>
        /// Reacts only when scanning is allowed, a connection exists, and its SSID differs from the
        /// one already tracked. Reconnecting to the same SSID, without a disconnect first, records
        /// nothing new. On a new SSID it records the connection, raises both change events and
        /// starts a background scan.
        /// </summary>
        public void OnWlanMsmConnected()
        {
            DateTime start = DateTime.Now;
            if (AllowScanWifi)
            {
                WlanConnectionInfo wlanConnectionInfo = WiFiNetworks.GetCurrentConnectedNetwork();
                if (SystemPolicy && wlanConnectionInfo != null)
                {
                    if (_currentNetworkSsid != wlanConnectionInfo.Ssid)
                    {
                        // Raised before the tracked SSID is updated and before the network is
                        // recorded. A listener that reloads immediately may still see the old
                        // list.
                        WiFiAssessmentChanged?.Invoke(this, null);

                        // The SSID must be stored before the background scan below.
                        // HandleWlanResult acts on a scan result only when its connected SSID
                        // matches this value.
                        _currentNetworkSsid = wlanConnectionInfo.Ssid;
                        Assessment? assessment = null;
                        try
                        {
                            assessment = WiFiNetworks.GetCurrentNetworkAccessment(wlanConnectionInfo);
                        }
                        catch
                        {
                            LogUtil.Logger.Info("Got exception when try to get assessment of current network");
                        }
                        _notificationAndUserDataManager.NetworkConnected(wlanConnectionInfo.Ssid, assessment, wlanConnectionInfo.InterfaceGuid);
                        Interlocked.Increment(ref _wifiConnectionCheckCount);

                        WiFiHistoryChanged?.Invoke(this, null);

                        // The scan blocks, so it runs on the thread pool and this handler returns
                        // at once. The lock inside GetWlanResult serializes overlapping scans.
                        Task.Run(() =>
                        {
                            GetWlanResult();
                        });
                    }
                }
            }

            UserEvent msmConnectedEvent = EventFactory.CreateTaskActionEvent(
                "msm-Connected",
                "event",
                string.Empty,
                string.Empty,
                0.ToString(),
                string.Empty,
                $"{(DateTime.Now - start).TotalSeconds}");
            EventLogger.Instance.Log(msmConnectedEvent);
        }

        /// <summary>
        /// Records a disconnect only when the policy allows it and an SSID is tracked. It does not
        /// check AllowScanWifi, so a tracked network is still closed when the user preference is
        /// off. Clearing the SSID makes the next connect to the same network count as new.
        /// </summary>
        public void OnWlanMsmDisconnected()
        {
            DateTime start = DateTime.Now;
            if (SystemPolicy && _currentNetworkSsid != string.Empty)
            {
                WiFiAssessmentChanged?.Invoke(this, null);
                _notificationAndUserDataManager.NetworkDisconnected(_currentNetworkSsid);
                _currentNetworkSsid = string.Empty;
            }
            else
            {
                LogUtil.Logger.Info("current ssid is empty");
            }

            UserEvent msmDisconnectedEvent = EventFactory.CreateTaskActionEvent(
                "msm-Disconnected",
                "event",
                string.Empty,
                string.Empty,
                0.ToString(),
                string.Empty,
                $"{(DateTime.Now - start).TotalSeconds}");
            EventLogger.Instance.Log(msmDisconnectedEvent);

        }

        /// <summary>
        /// Only logs. Nothing is restarted or rechecked on resume.
        /// </summary>
        public void OnPowerResumeAutomaticEvent()
        {
            LogUtil.Logger.Info("Send resume automatic event (18), check SDK running status");
        }

        /// <summary>
        /// The description reads every state property live, so IsSupported runs its WMI query and
        /// registry write again here.
        /// </summary>
        public void OnSystemEventUserLogin()
        {
            DateTime start = DateTime.Now;

            LogUtil.Logger.Info($"OnSystemEventUserLogin invoked");

            bool isSupported = IsSupported;
            UserEvent task = EventFactory.CreateTaskActionEvent(
                "User-login",
                "event",
                string.Empty,
                string.Empty,
                0.ToString(),
                string.Format(
                    EventFactory.Constants.TaskResultDescFormatForUserLogin,
                    UserPreference,
                    SystemPolicy,
                    IsSupported,
                    IsEnabled,
                    RequireLocationPermission),
                $"{(DateTime.Now - start).TotalSeconds}");
            EventLogger.Instance.Log(task);
        }

        /// <summary>
        /// Uses the same description format as the login event, so the two can be compared field
        /// for field.
        /// </summary>
        public void OnSystemEventSessionUnlock()
        {
            DateTime start = DateTime.Now;

            LogUtil.Logger.Info($"OnSystemEventSessionUnlock invoked");

            UserEvent unlockEvent = EventFactory.CreateTaskActionEvent(
                "SessionUnlock",
                "event",
                string.Empty,
                string.Empty,
                0.ToString(),
                string.Format(
                    EventFactory.Constants.TaskResultDescFormatForUserLogin,
                    UserPreference,
                    SystemPolicy,
                    IsSupported,
                    IsEnabled,
                    RequireLocationPermission),
                $"{(DateTime.Now - start).TotalSeconds}");
            EventLogger.Instance.Log(unlockEvent);
        }

        /// <summary>
        /// Shows the promote toast now or schedules it, then keeps the timer running for later
        /// checks. Before 11:00 on a day that still needs it, the toast waits until 11:00 today.
        /// For example, at 09:30 the interval is 90 minutes, or 5,400,000 ms. Otherwise it may pop
        /// now. The next check comes after the stored interval in minutes or, when there is none,
        /// at 11:00 the next day.
        /// </summary>
        public void PopupPromoteToastIfNecessary()
        {
            DateTime now = DateTime.Now;
            int hour = now.Hour;
            // Defaults to now. Every branch below overwrites it before it is used.
            DateTime time = DateTime.Now;
            bool needPopup = CheckIfNeedPopupPromoteToast();

            // Each call builds a new timer and keeps only the latest in the field. AutoReset true
            // keeps it firing after each Elapsed, with TimerElapsed picking the next due time.
            _promoteToastTimer = new System.Timers.Timer
            {
                AutoReset = true,
                Enabled = true,
            };

            // before 11am on a day that still needs the toast, wait until 11am to popup it
            if (hour < 11 && needPopup)
            {
                // Midnight today plus 11 hours gives 11:00 today, which is later than now because
                // hour is below 11.
                time = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                time = time.AddHours(11);
            }
            else
            {
                // Reached at or after 11:00, and also before 11:00 when no toast is needed. In
                // that case nothing pops and only the next check is scheduled.
                if (needPopup)
                {
                    PopupToast();
                }

                // A positive stored interval, in minutes, takes priority. For example, 60 at 14:00
                // schedules the next check for 15:00. A null or non-positive value falls back to
                // 11:00 tomorrow.
                var interval = _userDataAgent.GetPromoteToastState().Interval;
                if (interval != null && interval > 0)
                {
                    time = DateTime.Now.AddMinutes(interval.Value);
                }
                else
                {
                    // Add hour 11 in to time variable
                    time = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                    time = time.AddDays(1);
                    time = time.AddHours(11);
                }
            }

            // The delay is the due time minus now, in milliseconds. For example, from 14:00 to
            // 11:00 tomorrow is 21 hours, or 75,600,000 ms.
            _promoteToastTimer.Interval = time.Subtract(DateTime.Now).TotalMilliseconds;
            // TimerElapsed is attached after Interval is set. Each later tick checks, may pop the
            // toast, and reschedules.
            _promoteToastTimer.Elapsed += new ElapsedEventHandler(TimerElapsed);
        }

        /// <summary>
        /// Runs on a thread-pool thread at each tick. It repeats the same decision as the else
        /// branch of PopupPromoteToastIfNecessary, then moves the next tick by rewriting Interval.
        /// </summary>
        public void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            DateTime time;
            // PopupToast stores the current time, so a second tick later the same day finds the
            // same date and does not pop again.
            if (CheckIfNeedPopupPromoteToast())
            {
                PopupToast();
            }
            var interval = _userDataAgent.GetPromoteToastState().Interval;
            if (interval != null && interval > 0)
            {
                time = DateTime.Now.AddMinutes(interval.Value);
            }
            else
            {
                time = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                time = time.AddDays(1);
                time = time.AddHours(11);
            }
            _promoteToastTimer.Interval = time.Subtract(DateTime.Now).TotalMilliseconds;
        }

        /// <summary>
        /// Returns true when no promote time is stored, because reading Value on null throws and
        /// the catch returns true. It also returns true when the stored time lies in the future,
        /// and clears it. Otherwise it returns true only when the stored day differs from today's,
        /// compared as dd-MM-yyyy text. For example, yesterday at 15:00 gives true, and earlier
        /// today gives false.
        /// </summary>
        public bool CheckIfNeedPopupPromoteToast()
        {
            try
            {
                var promoteTime = _userDataAgent.GetPromoteToastState().PromoteTime.Value;
                if (promoteTime > DateTime.Now)
                {
                    // Clearing the stored time makes later checks take the catch path and return
                    // true, until PopupToast saves a fresh time.
                    _userDataAgent.SavePromoteToastState(new RenveVel.Model.PromoteToastState { PromoteTime = null });
                    return true;
                }

                return promoteTime.ToString("dd-MM-yyyy") != DateTime.Now.ToString("dd-MM-yyyy");
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Tears down shared services through their singletons rather than the injected fields. The
        /// state agent is disposed first, then the event logger is stopped, then the manager's
        /// thread is closed.
        /// </summary>
        public void UnloadPlugin()
        {
            LogUtil.Logger.Info($"prepare to quit Addin");
            StateAgent.Instance.Dispose();

            EventLogger.Instance.Stop();
            NotificationAndUserDataManager.Instance.CloseThread();
        }
        #endregion

        #region 7. Callbacks

        // Device notify callback: Called when windows query the addin if it allows the standby/shutdown
        private static uint DeviceNotifyCallback(IntPtr context, uint type, IntPtr setting)
        {
            LogUtil.Logger.Info($"Device notify callback called: type:{type}");

            // On suspend, the exit call is handed to a background task so this native callback
            // returns at once. Every other event type is only logged.
            if (type == PInvokeHelperNativeMethods.PBT_APMSUSPEND)
            {
                LogUtil.Logger.Info("Addin exit wase called!");
                Task.Run(() => { Evritra.VantageService.Utilities.Addin.AddinEnvironment.Exit(); });
            }

            // Success is returned for every event type, including suspend.
            return PInvokeHelperNativeMethods.ERROR_SUCCESS;
        }
        #endregion

        #region 8. Internal Methos

        /// <summary>
        /// Runs after a state change. When scanning is allowed, it records whatever network the
        /// scan reports as connected, even if that SSID is already tracked. Any exception is only
        /// logged, including a malformed InterfaceGuid rejected by Guid.Parse.
        /// </summary>
        private void CheckWiFiConnectionAndRecord()
        {
            try
            {
                if (!AllowScanWifi)
                {
                    return;
                }

                WlanResult result = WiFiManager.GetWlanResultAsync().Result;
                if (result != null)
                {
                    if (result.Network != null)
                    {
                        // Updating the tracked SSID here keeps later scan results and disconnects
                        // matched to this network.
                        _currentNetworkSsid = result.Network.Ssid;
                        _notificationAndUserDataManager.NetworkConnected(result.Network.Ssid, result.Network.Assessment, Guid.Parse(result.Network.InterfaceGuid));
                        Interlocked.Increment(ref _wifiConnectionCheckCount);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
            }
        }

        /// <summary>
        /// The two steps have separate try blocks. A failure to show the toast still saves the
        /// time, and that saved time keeps CheckIfNeedPopupPromoteToast from popping again the same
        /// day.
        /// </summary>
        private void PopupToast()
        {
            try
            {
                // Passes the tracked SSID, which is empty when no network is connected.
                _notificationAgent.PopupPromoteToEnable2Notification(_currentNetworkSsid);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Failed to popup learn more toast {e.Message}");
            }

            try
            {
                _userDataAgent.SavePromoteToastState(new RenveVel.Model.PromoteToastState { PromoteTime = DateTime.Now });
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Failed to save learn more toast state {e.Message}");
            }
        }
        /// <summary>
        /// Maps five assessment values onto three levels. Neutral and SlightlyAbnormal become
        /// Green, Abnormal and Suspicious become Yellow, and HighlySuspicious becomes Red. Null or
        /// any other value throws ArgumentOutOfRangeException, and every caller lets that
        /// propagate.
        /// </summary>
        private AssessmentLevel Assessment2AssessmentLevel(Assessment? assessment)
        {
            if (assessment == Assessment.Neutral || assessment == Assessment.SlightlyAbnormal)
            {
                return AssessmentLevel.Green;
            }
            else if (assessment == Assessment.Abnormal || assessment == Assessment.Suspicious)
            {
                return AssessmentLevel.Yellow;
            }
            else if (assessment == Assessment.HighlySuspicious)
            {
                return AssessmentLevel.Red;
            }
            else
            {
                throw new ArgumentOutOfRangeException($"Unknown argument value: {assessment}");
            }
        }

        /// <summary>
        /// Runs on the thread pool after a connect. The permission check is repeated here because
        /// settings may change between the connect and this task. The scan and its handling happen
        /// under one lock, so results are processed one at a time and in order.
        /// </summary>
        private void GetWlanResult()
        {
            if (!AllowScanWifi)
            {
                return;
            }

            lock (_lockObj_handleWlanResult)
            {
                LogUtil.Logger.Info("GetWlanResult triggered");
                var task = WiFiManager.GetWlanResultAsync();
                // Wait blocks inside the lock. A slow scan holds back any other queued
                // GetWlanResult until it finishes.
                task.Wait();

                HandleWlanResult(task.Result);
            }
        }

        /// <summary>
        /// Acts only when the user preference is on and the scan reports a connected network. The
        /// result then passes only if its SSID matches the tracked one, ignoring case, and differs
        /// from the last handled network by Network.Equals. That drops stale results from an
        /// earlier connection and repeats of the same result.
        /// </summary>
        private void HandleWlanResult(WlanResult result)
        {
            if (result == null)
            {
                return;
            }

            // Start time for the duration reported in the AssessmentUpdated event.
            DateTime start = DateTime.Now;
            string explanationString = string.Empty;

            if (UserPreference && result.Network != null)
            {
                LogUtil.Logger.Info("current ssid: " + _currentNetworkSsid + ", ssid from WlanResult: " + result.Network.Ssid + ", Assessment from WlanResult:" + result.Network.Assessment);
                if (string.Equals(_currentNetworkSsid, result.Network.Ssid, StringComparison.InvariantCultureIgnoreCase) && !_previousScannedNetwork.Equals(result.Network))
                {
                    // Stored before notifying, so an identical result that arrives next is dropped
                    // by the Equals test above.
                    _previousScannedNetwork = result.Network;

                    // Joins explanation names with "/". For example, EvilTwin and CaptivePortal
                    // become "EvilTwin/" and then "EvilTwin/CaptivePortal" after the trim.
                    for (int i = 0; i < result.Network.Explanations.Count; i++)
                    {
                        explanationString += result.Network.Explanations[i].ToString() + "/";
                    }

                    // TrimEnd removes the last separator. An empty explanation list leaves an
                    // empty string.
                    explanationString = explanationString.TrimEnd('/');

                    // Level-specific toasts go out only when this installation check passes. The
                    // history update below happens either way.
                    if (VantageInstallationChecker.IsVantageInstalled())
                    {
                        // Converting throws for a null or unmapped assessment. That would skip the
                        // history update and the events below, and the exception would leave
                        // GetWlanResult's background task.
                        var networkAssessment = Network2NetworkAssessment(result.Network, true);
                        LogUtil.Logger.Info($"Api_WlanResultUpdated: wifi: {networkAssessment.WiFiName} updated");

                        switch (networkAssessment.AssessmentLevel.Item1)
                        {
                            case AssessmentLevel.Green:
                                _notificationAndUserDataManager.GreenNetworkConnected(networkAssessment.WiFiName);
                                break;
                            case AssessmentLevel.Yellow:
                                _notificationAndUserDataManager.YellowNetworkConnected(networkAssessment.WiFiName);
                                break;
                            case AssessmentLevel.Red:
                                _notificationAndUserDataManager.RedNetworkConnected(networkAssessment.WiFiName);
                                break;
                            default: break;
                        }
                    }

                    // A new list is built so the manager receives its own copy rather than the
                    // scan result's list.
                    List<Explanation> explanations = new List<Explanation>();

                    result.Network.Explanations.ForEach(o =>
                    {
                        explanations.Add(o);
                    });

                    // The stored history gets the raw assessment and explanations for the tracked
                    // SSID.
                    _notificationAndUserDataManager.NetworkAssessmentUpdated(result.Network.Ssid, result.Network.Assessment, explanations);

                    WiFiHistoryChanged?.Invoke(this, null);

                    // The description carries the SSID, the assessment name and the number of
                    // scanned networks.
                    UserEvent assessmentUpdatedEvent = EventFactory.CreateTaskActionEvent(
                        "AssessmentUpdated",
                        "event",
                        $"AssessmentUpdated",
                        string.Empty,
                        0.ToString(),
                        string.Format(
                            EventFactory.Constants.TaskResultDescFormatForAssessmentUpdated,
                            result.Network?.Ssid,
                            result.Network?.Assessment.ToString(),
                            result.ScanNetworks.Count),
                        $"{(DateTime.Now - start).TotalSeconds}");
                    EventLogger.Instance.Log(assessmentUpdatedEvent);
                }
                else
                {
                    // Also reached for a result whose SSID differs from the tracked one, e.g. one
                    // left from the previous connection.
                    LogUtil.Logger.Info($"Drop this WlanResult, no need to popup toast!");
                }

                string ssid = result.Network != null ? result.Network.Ssid : "N/A";
                // Runs for dropped results as well. The level is looked up again, localized and
                // upper-cased, and this throws for a null or unmapped assessment.
                string level = result.Network != null ? _stringResourceAgent.GetString(Assessment2AssessmentLevel(result.Network.Assessment).ToString()).ToUpper() : "N/A";
                string assessment = result.Network != null ? result.Network.Assessment.ToString() : "N/A";
                // For a dropped result, explanationString is still empty, so the reason logged is
                // blank.
                string reason = result.Network != null ? explanationString : "N/A";
                LogUtil.Logger.Info($"AssessmentUpdated: Network={ssid} Level={level} Assessment={assessment} Explaintation={reason}, ScanNetwork count={result.ScanNetworks.Count}");
            }
        }

        /// <summary>
        /// Wraps the static DeviceNotifyCallback in a delegate and converts it to a native function
        /// pointer with no context. It then asks the OS for suspend and resume notifications.
        /// Failures are only logged, and no other code depends on the outcome.
        /// </summary>
        private void RegisterPowerNotificationEvent()
        {
            _deviceNotifyCallback = new PInvokeHelperNativeMethods.DeviceNotifyCallbackRoutine(DeviceNotifyCallback);

            _recipient = new PInvokeHelperNativeMethods.DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS();
            // The pointer stays valid only while _deviceNotifyCallback is referenced, which is why
            // the delegate is kept in a field.
            _recipient.Callback = Marshal.GetFunctionPointerForDelegate(_deviceNotifyCallback);
            _recipient.Context = IntPtr.Zero;

            _registrationHandle = new IntPtr();

            try
            {
                if (PInvokeHelperNativeMethods.PowerRegisterSuspendResumeNotification(
                    PInvokeHelperNativeMethods.DEVICE_NOTIFY_CALLBACK,
                    ref _recipient,
                    ref _registrationHandle) != PInvokeHelperNativeMethods.ERROR_SUCCESS)
                {
                    // Logged at Info level even though registration failed. The Win32 error code
                    // is read immediately after the call.
                    LogUtil.Logger.Info($"Error registering for power notifications: {Marshal.GetLastWin32Error()}");
                }
                else
                {
                    LogUtil.Logger.Info($"Successfully Registered for power notifications!");
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Failed to register for power notification: " + e.Message);
            }
        }

        /// <summary>
        /// The shared handler for all five state-agent events. The sender and arguments are
        /// ignored.
        /// </summary>
        private void StateAgent_StateChanged(object sender, EventArgs e)
        {
            HandleStateChangeEvent();
        }

        /// <summary>
        /// Rebuilds the full state and compares its seven nullable fields with the baseline. The
        /// location tuples are constant and are not compared. The unlocked check avoids taking the
        /// lock when nothing changed. The repeated check under the lock ensures that two concurrent
        /// events report one change only once.
        /// </summary>
        private void HandleStateChangeEvent()
        {
            WiFiSecurityState newState = new WiFiSecurityState
            {
                UserPreference = UserPreference,
                HasEverUsed = HasEverUsed,
                SystemPolicy = SystemPolicy,
                IsSupported = IsSupported,
                IsEnabled = IsEnabled,
                RequireLocationPermission = RequireLocationPermission,
                SmartSwitch = _stateAgent.GetSwitchStatus(),
                LocationPermission = new Tuple<LocationPermission?, LocationPermission?, LocationPermission?, LocationPermission?, LocationPermission?>(
                    LocationPermission.Allow,
                    LocationPermission.Allow,
                    LocationPermission.Allow,
                    LocationPermission.Allow,
                    LocationPermission.Allow),
                LocationPermissionPerApp = new Tuple<LocationPermission?, LocationPermission?, LocationPermission?>(
                    LocationPermission.Allow,
                    LocationPermission.Allow,
                    LocationPermission.Allow)
            };

            // Nullable Equals treats two nulls as equal and null against a value as different, so
            // a field turning null counts as a change.
            if (_oldWiFiSecurityState == null
                || !_oldWiFiSecurityState.UserPreference.Equals(newState.UserPreference)
                || !_oldWiFiSecurityState.HasEverUsed.Equals(newState.HasEverUsed)
                || !_oldWiFiSecurityState.SystemPolicy.Equals(newState.SystemPolicy)
                || !_oldWiFiSecurityState.IsSupported.Equals(newState.IsSupported)
                || !_oldWiFiSecurityState.IsEnabled.Equals(newState.IsEnabled)
                || !_oldWiFiSecurityState.RequireLocationPermission.Equals(newState.RequireLocationPermission)
                || !_oldWiFiSecurityState.SmartSwitch.Equals(newState.SmartSwitch))
            {
                lock (_lockObj_oldWiFiSecurityState)
                {
                    if (_oldWiFiSecurityState == null
                        || !_oldWiFiSecurityState.UserPreference.Equals(newState.UserPreference)
                        || !_oldWiFiSecurityState.HasEverUsed.Equals(newState.HasEverUsed)
                        || !_oldWiFiSecurityState.SystemPolicy.Equals(newState.SystemPolicy)
                        || !_oldWiFiSecurityState.IsSupported.Equals(newState.IsSupported)
                        || !_oldWiFiSecurityState.IsEnabled.Equals(newState.IsEnabled)
                        || !_oldWiFiSecurityState.RequireLocationPermission.Equals(newState.RequireLocationPermission)
                        || !_oldWiFiSecurityState.SmartSwitch.Equals(newState.SmartSwitch))
                    {
                        WiFiSecurityState oldState = _oldWiFiSecurityState;
                        // The baseline is replaced before anything is notified. A handler that
                        // triggers another state change compares against the new state and does
                        // not report this one again.
                        _oldWiFiSecurityState = newState;

                        // The session state leaves out HasEverUsed and SmartSwitch, so a change to
                        // only those fields still reaches the manager with unchanged values.
                        SessionState sessionState = new SessionState
                        {
                            UserPreference = newState.UserPreference,
                            SystemPolicy = newState.SystemPolicy,
                            IsSupported = newState.IsSupported,
                            IsEnabled = newState.IsEnabled,
                            RequireLocationPermission = newState.RequireLocationPermission
                        };

                        _notificationAndUserDataManager.SessionStateChanged(sessionState);

                        // A null switch status counts as off.
                        bool value = AllowScanWifi && newState.SmartSwitch.GetValueOrDefault();
                        _smartSwitchAgent.SetActualSwitchStatus(value);

                        // Subscribers run synchronously while the lock is held, so a slow handler
                        // delays any other state change waiting on the lock.
                        WiFiSecurityStateChanged?.Invoke(
                            this,
                            new WiFiSecurityStateEventArgs(oldState, newState));

                        // Re-records the connected network and then signals a history change, off
                        // the caller's thread. It has no ordering guarantee with the assessment
                        // task below.
                        Task.Run(() =>
                        {
                            CheckWiFiConnectionAndRecord();
                            WiFiHistoryChanged?.Invoke(this, null);
                        });

                        Task.Run(() =>
                        {
                            WiFiAssessmentChanged?.Invoke(this, null);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Builds the UI assessment for one scanned network: the name, the connected flag, the
        /// start time as text, the localized level, and one localized reason per known explanation.
        /// It throws for a null or unmapped assessment.
        /// </summary>
        private NetworkAssessment Network2NetworkAssessment(Network network, bool isConnected)
        {
            NetworkAssessment result = new NetworkAssessment
            {
                WiFiName = network.Ssid,
                IsConnected = isConnected,
            };

            // DateTime.MinValue means no start time, and gives an empty string. Any other value
            // uses the sortable "s" format, yyyy-MM-ddTHH:mm:ss, with no offset.
            if (!network.StartTime.Equals(DateTime.MinValue))
            {
                result.ConnectedTime = network.StartTime.ToString("s");
            }
            else
            {
                result.ConnectedTime = string.Empty;
            }

            var assessmentLevel = Assessment2AssessmentLevel(network.Assessment);
            // The second tuple item is the localized string for the level's enum name, such as
            // "Yellow".
            result.AssessmentLevel =
                new Tuple<AssessmentLevel, string>(assessmentLevel, _stringResourceAgent.GetString(assessmentLevel.ToString()));

            // Fifteen explanation values are mapped. Each adds its enum value and the localized
            // string keyed by its name. Repeats stay in order, and any other value is dropped.
            foreach (Explanation explanation in network.Explanations)
            {
                switch (explanation)
                {
                    case Explanation.ArpSpoofing:
                        result.AssessmentReasons.Add(
                            new Tuple<Explanation, string>(
                                Explanation.ArpSpoofing,
                                _stringResourceAgent.GetString(Explanation.ArpSpoofing.ToString())));
                        break;
                    case Explanation.CaptivePortal:
                        result.AssessmentReasons.Add(
                            new Tuple<Explanation, string>(
                                Explanation.CaptivePortal,
                                _stringResourceAgent.GetString(Explanation.CaptivePortal.ToString())));
                        break;
                    case Explanation.DeviceSignature:
                        result.AssessmentReasons.Add(
                            new Tuple<Explanation, string>(
                                Explanation.DeviceSignature,
                                _stringResourceAgent.GetString(Explanation.DeviceSignature.ToString())));
                        break;
                    case Explanation.EapCredentials:
                        result.AssessmentReasons.Add(
                            new Tuple<Explanation, string>(
                                Explanation.EapCredentials,
                                _stringResourceAgent.GetString(Explanation.EapCredentials.ToString())));
                        break;
                    case Explanation.EvilTwin:
                        result.AssessmentReasons.Add(
                            new Tuple<Explanation, string>(
                                Explanation.EvilTwin,
                                _stringResourceAgent.GetString(Explanation.EvilTwin.ToString())));
                        break;
                    case Explanation.Honeypot:
                        result.AssessmentReasons.Add(
                            new Tuple<Explanation, string>(
                                Explanation.Honeypot,
                                _stringResourceAgent.GetString(Explanation.Honeypot.ToString())));
                        break;
                    case Explanation.HoneypotPnl:
                        result.AssessmentReasons.Add(
                            new Tuple<Explanation, string>(
                                Explanation.HoneypotPnl,
                                _stringResourceAgent.GetString(Explanation.HoneypotPnl.ToString())));
                        break;
                    case Explanation.HttpsCertificateProxy:
                        result.AssessmentReasons.Add(
                            new Tuple<Explanation, string>(
                                Explanation.HttpsCertificateProxy,
                                _stringResourceAgent.GetString(Explanation.HttpsCertificateProxy.ToString())));
                        break;
                    case Explanation.HttpsSslStripping:
                        result.AssessmentReasons.Add(
                            new Tuple<Explanation, string>(
                                Explanation.HttpsSslStripping,
                                _stringResourceAgent.GetString(Explanation.HttpsSslStripping.ToString())));
                        break;
                    case Explanation.IcmpRedirect:
                        result.AssessmentReasons.Add(
                            new Tuple<Explanation, string>(
                                Explanation.IcmpRedirect,
                                _stringResourceAgent.GetString(Explanation.IcmpRedirect.ToString())));
                        break;
                    case Explanation.IpSpoofing:
                        result.AssessmentReasons.Add(
                            new Tuple<Explanation, string>(
                                Explanation.IpSpoofing,
                                _stringResourceAgent.GetString(Explanation.IpSpoofing.ToString())));
                        break;
                    case Explanation.NetworkSignature:
                        result.AssessmentReasons.Add(
                            new Tuple<Explanation, string>(
                                Explanation.NetworkSignature,
                                _stringResourceAgent.GetString(Explanation.NetworkSignature.ToString())));
                        break;
                    case Explanation.OpenSecurityProtocol:
                        result.AssessmentReasons.Add(
                            new Tuple<Explanation, string>(
                                Explanation.OpenSecurityProtocol,
                                _stringResourceAgent.GetString(Explanation.OpenSecurityProtocol.ToString())));
                        break;
                    case Explanation.SevereEvilTwin:
                        result.AssessmentReasons.Add(
                            new Tuple<Explanation, string>(
                                Explanation.SevereEvilTwin,
                                _stringResourceAgent.GetString(Explanation.SevereEvilTwin.ToString())));
                        break;
                    case Explanation.WlanSignature:
                        result.AssessmentReasons.Add(
                            new Tuple<Explanation, string>(
                                Explanation.WlanSignature,
                                _stringResourceAgent.GetString(Explanation.WlanSignature.ToString())));
                        break;
                    default:
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Like Network2NetworkAssessment, but ConnectedTime stays a DateTime, and a network with
        /// no assessment keeps the default level and gets no reasons instead of throwing.
        /// </summary>
        private NetworkHistory Network2NetworkHistory(Network network)
        {
            NetworkHistory result = new NetworkHistory
            {
                WiFiName = network.Ssid,
                ConnectedTime = network.StartTime,
            };

            // Explanations are read only when an assessment exists. A network with explanations
            // but no assessment shows none of them.
            if (network.Assessment.HasValue)
            {
                AssessmentLevel assessmentLevel = Assessment2AssessmentLevel(network.Assessment.Value);
                result.AssessmentLevel =
                    new Tuple<AssessmentLevel, string>(assessmentLevel, _stringResourceAgent.GetString(assessmentLevel.ToString()));

                foreach (Explanation explanation in network.Explanations)
                {
                    switch (explanation)
                    {
                        case Explanation.ArpSpoofing:
                            result.AssessmentReasons.Add(
                                new Tuple<Explanation, string>(
                                    Explanation.ArpSpoofing,
                                    _stringResourceAgent.GetString(Explanation.ArpSpoofing.ToString())));
                            break;
                        case Explanation.CaptivePortal:
                            result.AssessmentReasons.Add(
                                new Tuple<Explanation, string>(
                                    Explanation.CaptivePortal,
                                    _stringResourceAgent.GetString(Explanation.CaptivePortal.ToString())));
                            break;
                        case Explanation.DeviceSignature:
                            result.AssessmentReasons.Add(
                                new Tuple<Explanation, string>(
                                    Explanation.DeviceSignature,
                                    _stringResourceAgent.GetString(Explanation.DeviceSignature.ToString())));
                            break;
                        case Explanation.EapCredentials:
                            result.AssessmentReasons.Add(
                                new Tuple<Explanation, string>(
                                    Explanation.EapCredentials,
                                    _stringResourceAgent.GetString(Explanation.EapCredentials.ToString())));
                            break;
                        case Explanation.EvilTwin:
                            result.AssessmentReasons.Add(
                                new Tuple<Explanation, string>(
                                    Explanation.EvilTwin,
                                    _stringResourceAgent.GetString(Explanation.EvilTwin.ToString())));
                            break;
                        case Explanation.Honeypot:
                            result.AssessmentReasons.Add(
                                new Tuple<Explanation, string>(
                                    Explanation.Honeypot,
                                    _stringResourceAgent.GetString(Explanation.Honeypot.ToString())));
                            break;
                        case Explanation.HoneypotPnl:
                            result.AssessmentReasons.Add(
                                new Tuple<Explanation, string>(
                                    Explanation.HoneypotPnl,
                                    _stringResourceAgent.GetString(Explanation.HoneypotPnl.ToString())));
                            break;
                        case Explanation.HttpsCertificateProxy:
                            result.AssessmentReasons.Add(
                                new Tuple<Explanation, string>(
                                    Explanation.HttpsCertificateProxy,
                                    _stringResourceAgent.GetString(Explanation.HttpsCertificateProxy.ToString())));
                            break;
                        case Explanation.HttpsSslStripping:
                            result.AssessmentReasons.Add(
                                new Tuple<Explanation, string>(
                                    Explanation.HttpsSslStripping,
                                    _stringResourceAgent.GetString(Explanation.HttpsSslStripping.ToString())));
                            break;
                        case Explanation.IcmpRedirect:
                            result.AssessmentReasons.Add(
                                new Tuple<Explanation, string>(
                                    Explanation.IcmpRedirect,
                                    _stringResourceAgent.GetString(Explanation.IcmpRedirect.ToString())));
                            break;
                        case Explanation.IpSpoofing:
                            result.AssessmentReasons.Add(
                                new Tuple<Explanation, string>(
                                    Explanation.IpSpoofing,
                                    _stringResourceAgent.GetString(Explanation.IpSpoofing.ToString())));
                            break;
                        case Explanation.NetworkSignature:
                            result.AssessmentReasons.Add(
                                new Tuple<Explanation, string>(
                                    Explanation.NetworkSignature,
                                    _stringResourceAgent.GetString(Explanation.NetworkSignature.ToString())));
                            break;
                        case Explanation.OpenSecurityProtocol:
                            result.AssessmentReasons.Add(
                                new Tuple<Explanation, string>(
                                    Explanation.OpenSecurityProtocol,
                                    _stringResourceAgent.GetString(Explanation.OpenSecurityProtocol.ToString())));
                            break;
                        case Explanation.SevereEvilTwin:
                            result.AssessmentReasons.Add(
                                new Tuple<Explanation, string>(
                                    Explanation.SevereEvilTwin,
                                    _stringResourceAgent.GetString(Explanation.SevereEvilTwin.ToString())));
                            break;
                        case Explanation.WlanSignature:
                            result.AssessmentReasons.Add(
                                new Tuple<Explanation, string>(
                                    Explanation.WlanSignature,
                                    _stringResourceAgent.GetString(Explanation.WlanSignature.ToString())));
                            break;
                        default:
                            break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Answers the manager's question whether to show the second promote toast. It returns true
        /// exactly when AllowScanWifi is false.
        /// </summary>
        private bool NotificationAndUserDataManager_NeedToPopupPromote2Toast()
        {
            if (AllowScanWifi)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Only signals listeners to reload. The list itself is rebuilt on demand by
        /// GetNetworkAssessmentListAsync.
        /// </summary>
        internal void OnWlanScanningCompleted()
        {
            if (AllowScanWifi)
            {
                WiFiAssessmentChanged?.Invoke(this, null);
            }
        }

        /// <summary>
        /// Only turning the radio off raises the event. Turning it on is left to the later connect
        /// and scan events.
        /// </summary>
        public void OnWlanRadioChanged(bool isRadioOn)
        {
            if (AllowScanWifi && !isRadioOn)
            {
                WiFiAssessmentChanged?.Invoke(this, null);
            }
        }
        /// <summary>
        /// Stores the support flag as a DWORD, 1 or 0, under a fixed per-user key, and returns the
        /// helper's result. Any exception is logged as a warning and reported as false. IsSupported
        /// ignores the return value.
        /// </summary>
        public bool UpdateIsSupportToRegistry(bool isSupport)
        {
            try
            {
                LogUtil.Logger.Info($"Update IsSupport('{isSupport}') to registry.");
                RegistryHelper registryHelper = new RegistryHelper();
                return registryHelper.WriteValue(
                    "HKCU\\Software\\Evritra\\VantageService\\Routes\\Capability\\network",
                    "WiFiSecurity",
                    isSupport ? 1 : 0,
                    true,
                    RegistryValueType.REG_DWORD);
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Warn($"When UpdateIsSupportToRegistry() got exception:{exception.Message}");
                return false;
            }
        }

        #endregion

    }
}
