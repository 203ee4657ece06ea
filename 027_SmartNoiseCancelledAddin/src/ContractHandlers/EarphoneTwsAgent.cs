/*
 * Connects a native earphone plugin, reached through EarphoneTwsWrap, to the service's event hub,
 * RPC contracts, toast messaging and the current user's registry. The singleton constructor loads
 * config.json from beside the assembly and checks the SMBIOS family, _mtCode and a plugin ability
 * query to decide whether this PC may use the earbud features. It registers RecMessage so that
 * plugin callbacks are routed by module id and action to the instance handlers. Bluetooth and BLE
 * hub events are normalised and forwarded to the plugin, while status and battery replies become
 * custom events or JSON responses for contract callers. Toasts are picked from config entries that
 * match the command and machine type, and their dialog ids, start times and hide-for-today marks
 * are kept in registry values so later calls can dismiss or suppress them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

using Microsoft.Win32;
using GarneVel;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using SmartNoiseCancelledAddin;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.TelemetryClient;
using Evritra.VantageService.Utilities.DeviceInformation;
using System.Diagnostics;
using Evritra.VantageService.Utilities.Messaging;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using SerializeUtil = Evritra.VantageService.Utilities.SerializeUtil;

namespace SmartNoiseCancelledAddin.ContractHandlers
{
    //The registry path to save params： HKEY_CURRENT_USER\SOFTWARE\Evritra\VantageService\AddinData\SmartNoiseCancellingAddin\EarphoneTWS
    public class EarphoneTwsAgent
    {
        /// <summary>
        /// Lock object for the lazy creation in Instance; only that getter takes it, so the
        /// handlers themselves run without any lock.
        /// </summary>
        private static readonly object _obj = new object();
        /// <summary>
        /// The single shared agent, created on first access to Instance; the static RecMessage
        /// reaches every instance handler through it.
        /// </summary>
        private static EarphoneTwsAgent _instance;

        /// <summary>
        /// Name of the custom event fired by ConnectStatusChangeHandle and BatteryChangeHandle,
        /// both with a JSON body whose cmd is "GetStatus".
        /// </summary>
        private const string EarphoneTwsEventName = @"SmartEngine.EarphoneTWSEvent";

        /// <summary>
        /// Name of the custom event that UpgradePercentHandle fires, carrying the plugin's progress
        /// data unchanged.
        /// </summary>
        private const string EarphoneTWSUpgradePercentEventName = @"SmartEngine.EarphoneTWSUpgradePercentEvent"; 

        /// <summary>
        /// Name of the custom event that SendTapToPairRequestToUIHandle uses to relay the plugin's
        /// tap-to-pair requests to listeners.
        /// </summary>
        private const string TapToPairNoiseAddinSendRequestEvent = @"SmartEngine.TapToPairNoiseAddinSendRequestEvent";

        /// <summary>
        /// Module id given to every RpcClient in this class; BLE scan control, toast trigger and
        /// dismiss, and the OOBE quiet period query all go through it.
        /// </summary>
        private const string SysMgtModuleGuid = @"8EEFA2E8-D033-4A08-A484-139C0B09371D";

        /// <summary>
        /// Codes sent to the plugin as the integer "status" field of bt_status_change: Connected
        /// (3) on connect, Paired (2) on disconnect and Removed (5) on removal.
        /// </summary>
        private enum DeviceStatus
        {
            Unknow = 0,
            UnconnectedUnpaired = 1,
            Paired = 2,
            Connected = 3,
            ConnectedUnpaired = 4,
            Removed = 5
        } 

        /// <summary>
        /// Full hive form of the addin key; the registry helpers use _keyEarphoneTWS instead, which
        /// is the same path relative to Registry.CurrentUser.
        /// </summary>
        private const string RegistrPath = @"HKEY_CURRENT_USER\SOFTWARE\Evritra\VantageService\AddinData\SmartNoiseCancellingAddin\EarphoneTWS";

        /// <summary>
        /// Set once in the constructor from IsInWhiteList; together with _isAbility it gates most
        /// hub event handlers, MsgPopupHandle and the detailed branch of GetStatus.
        /// </summary>
        private bool _isInWhiteList;
        /// <summary>
        /// Result of the plugin's "ability" query; GetEarphoneTWSAbility refreshes it, so the gated
        /// handlers that run later see the newest answer.
        /// </summary>
        private bool _isAbility = false;
        /// <summary>
        /// Set by InitTwsFirmwareUpdParam; true only when the config's UseQaEnvironment value is
        /// greater than zero.
        /// </summary>
        private bool _UseQaEnvironment = false;
        /// <summary>
        /// SMBIOS family text stored by IsInWhiteList; IsPidAndFamilyNameAllowRun lowercases it
        /// again before matching.
        /// </summary>
        private String _familyName;
        /// <summary>
        /// Maps a product id to the family pattern set this PC must match; InitDictionary1 builds
        /// it.
        /// </summary>
        private Dictionary<string, HashSet<String>> _productId2FamilySet;
 
        /// <summary>
        /// Consumer family prefixes from includeFamilyConsumer in config.json; they are tested with
        /// StartsWith against a lowercased family, so an entry only matches when it is written in
        /// lowercase.
        /// </summary>
        private HashSet<string> _includeFamily = new HashSet<string> { };
        /// <summary>
        /// Product ids accepted from BLE advertisements, each paired with the model text forwarded
        /// to the plugin; BleAdvertisementEventHandle drops any id not listed here.
        /// </summary>
        private Dictionary<string, string> _productId2Model = new Dictionary<string, string> { { "A07C", "Evritra TWS YOGA PC Edition" }, { "A089", "Evritra TWS Earbuds (X9 Edition)" } };
        /// <summary>
        /// Vendor ids accepted from advertisements; HashSet.Contains compares exactly, so the
        /// uppercase hex form must match.
        /// </summary>
        private HashSet<string> _vendorIdSet = new HashSet<string> { "17EF" };

        /// <summary>
        /// SMB family patterns from includeFamilySMB; IsInWhiteList uses them as case-insensitive
        /// regular expressions rather than as plain prefixes.
        /// </summary>
        private HashSet<string> _includeFamilySMB = new HashSet<string> { };

        /// <summary>
        /// A value of 1 sends toasts through the Trigger-Message RPC with dialog id tracking; any
        /// other value queues them on a separate thread, and no dialog id is kept.
        /// </summary>
        private int _enableToastPopupWndOpt = 1;
        /// <summary>
        /// Longest gap in seconds allowed between the recorded BT connect start and the connected
        /// toast; a larger gap suppresses the toast.
        /// </summary>
        private long _BT2BleConnectedMaxAllowSeconds = 30;

        /// <summary>
        /// Shortest time in seconds that a connected toast stays up before the one-shot timer
        /// dismisses it.
        /// </summary>
        private long _NormalConnectedMinDisplaySeconds = 5;

        /// <summary>
        /// Firmware update limits; defaulted here and again in InitTwsFirmwareUpdParam before the
        /// config section can override them.
        /// </summary>
        private int _GetUDSServerFWVersionMaxTime = 6;
        private int _FwDownloadMaxTime = 240;
        private int _FwInstallMaxTime = 120;

        /// <summary>
        /// Signal that Connect waits on; ConnectEndHandle sets it when the plugin reports
        /// ConnectEnd.
        /// </summary>
        public AutoResetEvent ConnectEndEventSignal
        {
            get { return _connectEndEvent; }
        }
        /// <summary>
        /// Starts unsignaled; a Set stays pending until one WaitOne consumes it, so a ConnectEnd
        /// that arrives before Connect starts waiting still ends that wait at once.
        /// </summary>
        private AutoResetEvent _connectEndEvent = new AutoResetEvent(false);

        /// <summary>
        /// Progress update intervals read from the firmware config section, with 1000 as the
        /// default.
        /// </summary>
        private int _FwDownloadUpdPercentInterval = 1000;
        private int _FwUpgradeUpdPercentInterval = 1000;

        /// <summary>
        /// When this is 1, a BLE disconnect also records the BT connect start time, which opens a
        /// new time window for the connected toast.
        /// </summary>
        private int _popupAfterBleReconnect = 0;

        /// <summary>
        /// When this is 1, GetStatus forces allowUpdate to 0 with reason 7, whatever the earbuds
        /// report.
        /// </summary>
        private int _twsFwUpdRemoveFromShelf = 0;

        /// <summary>
        /// _mtCode values from supportSmartConnect in config.json that let lauch_smart_connect
        /// proceed.
        /// </summary>
        private HashSet<string> _supportSmartConnect = new HashSet<string>();
        /// <summary>
        /// Copied from the SMBIOS Mt value by IsInWhiteList and compared exactly against
        /// _supportSmartConnect.
        /// </summary>
        private string _mtCode = "";
        /// <summary>
        /// After IsInWhiteList this holds "CONSUMER" or "SMB" on a match and "" on a miss. It
        /// chooses the config.json sections and the associated app; every value other than "SMB"
        /// uses the consumer sections.
        /// </summary>
        private string _machineType = "CONSUMER";

        /// <summary>
        /// Product name, version and app key passed to a new TelemetryLogger in TTPBigDataHandle.
        /// </summary>
        private string _bigDataProductName = "SmartNoiseCancelledAddin";
        private string _bigDataProductVersion = "1.3.1.33";
        private string _bigDataCommonAppKey = "YOUR_TELEMETRY_APP_KEY";

        /// <summary>
        /// The order of steps matters. The plugin callback is registered first. The config families
        /// are loaded before the whitelist checks read them. IsInWhiteList runs before the init
        /// methods that pick consumer or SMB sections from _machineType.
        /// </summary>
        private EarphoneTwsAgent()
        {
            LogUtil.Logger.Info("EarphoneTwsAgent Constructor");
            // Every plugin callback goes through the static RecMessage; the lambda hands
            // RecMessage's string result back to EarphoneTwsWrap.
            EarphoneTwsWrap.Instance.RegisterSEMessage((s1, s2, s3) => RecMessage(s1, s2, s3));
            // Must run before IsInWhiteList and IsInSmartConnectWhiteList, because both read the
            // sets it fills from config.json.
            InitIncludeFamilySet();

            // Sends a synchronous "ability" query to the plugin during construction.
            _isAbility = IsAbility();
            _isInWhiteList = IsInWhiteList();
            _isInSmartConnectWhiteList = IsInSmartConnectWhiteList();
            LogUtil.Logger.Info(string.Format("_isAbility: {0},  _isInWhiteList: {1},_isInSmartConnectWhiteList:{2}", _isAbility, _isInWhiteList, _isInSmartConnectWhiteList));

            // Both the family whitelist and the plugin ability must pass; otherwise
            // FixConnectStatus is not called.
            if (_isInWhiteList && _isAbility)
            {
                FixConnectStatus();
            }
            // Runs after InitIncludeFamilySet, so the product-to-family map points at sets that
            // are already filled.
            InitDictionary1();
            // Both of these init methods read _machineType, which IsInWhiteList set above.
            InitToastPopupWndOptParam();
            InitTwsFirmwareUpdParam();
            // Writes the SmartShare flag from a fresh tap-to-pair check, which queries the plugin
            // once more.
            InitSmartShareRegistry();
        }

        /// <summary>
        /// Lazy singleton guarded by _obj; the first call bears the cost of loading the config and
        /// the plugin queries the constructor makes.
        /// </summary>
        public static EarphoneTwsAgent Instance
        {
            get
            {
                lock (_obj)
                {
                    if (null == _instance)
                    {
                        _instance = new EarphoneTwsAgent();
                    }

                    // return the same instance
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Maps the plugin's level names to logger methods; any level not listed, including null,
        /// is logged at Info.
        /// </summary>
        private static void WriteLog(string level, string log)
        {
            switch (level)
            {
                case "LOG_INFO":
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info(log);
                    break;
                case "LOG_DEBUG":
                    Evritra.VantageService.Utilities.LogUtil.Logger.Debug(log);
                    break;
                case "LOG_WARNING":
                    Evritra.VantageService.Utilities.LogUtil.Logger.Warn(log);
                    break;
                case "LOG_TRACE":
                    Evritra.VantageService.Utilities.LogUtil.Logger.Trace(log);
                    break;
                case "LOG_ERROR":
                    Evritra.VantageService.Utilities.LogUtil.Logger.Error(log);
                    break;
                default:
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info(log);
                    break;
            }
        }

        /// <summary>
        /// Dispatcher for plugin callbacks, keyed first by module id and then by action. Only the
        /// PostOOBEQuietPeriodEndQueryValue action sets a return value; every other path returns
        /// "", and unknown module ids or actions are ignored.
        /// </summary>
        private static String RecMessage(string moduleId, string action, string data)
        {
            string retValue = string.Empty;
            // LOG messages are handled by the static WriteLog, so they need no agent instance.
            if (moduleId == @"LOG")
            {
                WriteLog(action, data);
            }
            else if (moduleId == @"F0006")
            {
                // The plugin pushes a connection status JSON here, and it is handled like the
                // status that GetStatus polls.
                if (action == @"get_tws_connect")
                {
                    Instance.ConnectStatusChangeHandle(data);
                }
                else if (action == @"F5001") //Earone status change
                {
                    Instance.AncStatusChangeHandle(data);
                }
                else if (action == @"start_blescan_onlybledisconnect")
                {
                    // Starts a BLE scan with no device filter, the same request ToggleBleScan
                    // sends for status "1".
                    EarphoneTwsAgent.StartBleScan_New1();
                }
                //Earphone plugin notify ToogleBleScan(1=Switch On "If Connect Earphone After BLE IS Off"; 0 = Switch OFF)
                else if (action == @"ToggleBleScan")
                {
                    Instance.ToggleBleScan(data);
                }
                else if (action == @"UpgradePercent")
                {
                    Instance.UpgradePercentHandle(data);
                }
                else if (action == @"ResetBleScan")
                {
                    Instance.ResetBleScan(data);
                }
                else if (action == @"SendTapToPairRequestToUI")
                {
                    Instance.SendTapToPairRequestToUIHandle(data);
                }
                else if (action == @"evritra-vantage3")
                {
                    // Turns the payload's cmd into a custom URI launch; see GarneVel3Handle.
                    Instance.GarneVel3Handle(data);
                }
                else if (action == @"ttp_big_data")
                {
                    Instance.TTPBigDataHandle(data);
                }
            }
            else if (moduleId == @"F0800")
            {
                if (action == @"msg_popup")
                {
                    Instance.MsgPopupHandle(data);
                }
                else if (action == "PostOOBEQuietPeriodEndQueryValue")
                {
                    // The stored setting value is what RecMessage returns to the plugin for this
                    // action.
                    retValue = PostOOBEQuietPeriodEndQueryValue(data);
                }
            }
            else if (moduleId == @"Addin")
            {
                if (action == @"ConnectEnd")
                {
                    // Releases at most one caller that is blocked in Connect.
                    Instance.ConnectEndHandle(data);
                }
                else if (action == @"ReconnectAfterBleAddrChange")
                {
                    Instance.ReconnectAfterBleAddrChangeHandle(data);
                }
            }

            return retValue;
        }

        /// <summary>
        /// Expects JSON such as {"status":"1"}. A status of "1" (string or number) starts an
        /// unfiltered BLE scan and "0" stops it; any other or missing status is only logged. Text
        /// that is not JSON makes JObject.Parse throw.
        /// </summary>
        private void ToggleBleScan(string data) {
            LogUtil.Logger.Info($"Enter ToggleBleScan({data})....");
            Newtonsoft.Json.Linq.JObject json1 = Newtonsoft.Json.Linq.JObject.Parse(data);
            string sStatus = "";
            if (null != ((JObject)json1)["status"])
            {
                sStatus = ((JObject)json1)["status"].Value<string>();
            }
            if (sStatus == "1")
            {
                LogUtil.Logger.Info("Before exec  StartBleScan_New1....");
                StartBleScan_New1();
            }
            else if (sStatus == "0")
            {
                LogUtil.Logger.Info("Before exec  StopBleScan_New1....");
                StopBleScan_New1();
            }
            else
            {
                //do nothing
                LogUtil.Logger.Info($"Unknown status is:{sStatus}");
            }
            LogUtil.Logger.Info($"Exit ToggleBleScan({sStatus})....");
        }

        /// <summary>
        /// Asks the BLE device monitor contract to reset its scan with a null payload; the response
        /// is only logged.
        /// </summary>
        private void ResetBleScan(string data)
        {
            LogUtil.Logger.Info($"Enter ResetBleScan({data})....");
            RpcClient rpcClient = new RpcClient(SysMgtModuleGuid);
            Request request = new Request { Contract = "Vantage.BleDeviceMonitor", Command = "ResetBleScan", Payload = null };
            string response = rpcClient.MakeRequest(request.ToJson());
            LogUtil.Logger.Info($"Send Contract: {request.Contract}, Command: {request.Command}, Payload: {request.Payload},response:{response}");
            LogUtil.Logger.Info("Exit ResetBleScan()....");
        }

        //访问这个addin需要白名单验证
        private bool IsInWhiteList()
        {
            // The consumer test through IsFamilyNameMatchX80AndLater runs first and takes priority
            // over SMB. SMB entries are regular expressions tested case-insensitively against the
            // lowercased family. _familyName, _mtCode and _machineType are set as side effects;
            // _machineType is cleared to "" before matching, so a miss leaves it empty.
            var sm = Device.Smbios;
            _familyName = sm.Family.ToString();
            string sf = sm.Family.ToString().ToLower();
            _mtCode = sm.Mt;
            _machineType = "";
            if (IsFamilyNameMatchX80AndLater(sf))
            {
                LogUtil.Logger.Info(@"Device Family : " + sf + ", In the whitelist,x80 or above.");
                _machineType = "CONSUMER";
                return true;
            }
            else
            {
                foreach (String f in _includeFamilySMB)
                    if (Regex.IsMatch(sf, f, RegexOptions.IgnoreCase))
                    {
                        LogUtil.Logger.Info(@"Device Family : " + sf + ", In the whitelistSMB.");
                        _machineType = "SMB";
                        return true;
                    }
            }
            LogUtil.Logger.Info(@"Device Family : " + sf + ", Not on the whitelist.");
            return false;
        }

        /// <summary>
        /// Compares _mtCode exactly, and case-sensitively, against each configured code. It must
        /// run after IsInWhiteList, which sets _mtCode. An empty config list gives false.
        /// </summary>
        private bool IsInSmartConnectWhiteList()
        {
            bool isInSmartConnectWhiteList = false; 
            foreach (string mtType in _supportSmartConnect)
            {
                if (this._mtCode == mtType)
                {
                    LogUtil.Logger.Info(string.Concat("Device mtcode : " + this._mtCode + ",In the SmartConnectWhiteList."));
                    isInSmartConnectWhiteList = true;
                    return isInSmartConnectWhiteList;
                }
            }
            LogUtil.Logger.Info(string.Concat("Device mtcode : " + this._mtCode + ",not in the SmartConnectWhiteList."));
            return isInSmartConnectWhiteList;
        }

        //访问这个addin需要白名单验证
        private bool IsAbility()
        {
            // Returns true only when the plugin's reply has "ability" equal to 1; a missing field
            // counts as 0.
            var ds = JObject.Parse(EarphoneTwsWrap.Instance.SyncSendMsg(@"ability", ""));
            int ability = 0;
            if (null != ds[@"ability"])
            {
                ability = ds[@"ability"].Value<int>();
            }
            return ability == 1;
        }

        
        /* "abilityTapToPair": {
                "json": {
                    "cmd": "abilityTapToPair",
                    "error_code": 0,
                         "items": {
                                      "tap_to_pair":  "hasTTPAbil... 1 means false, 2 means true",
                                   }
                        }
                   }},
          */
        private bool IsHasTapToPairAbility()
        {
            //先根据 family是否是X1C Gen14 及以后的系统去除不支持情况（X1C Gen14以后先去掉TWS的功能）
            var family = Device.Smbios.Family.ToString().ToLower();
            // The family is lowercased, so the blacklist entries below are lowercase substrings.
            // An empty family returns false before the plugin is asked.
            if (family =="")
            {
                LogUtil.Logger.Info("family is empty,return false!");
                return false;
            }

            // Any family that contains one of these substrings is refused without a plugin query.
            string[] familyBlackList = { "x1 carbon gen 14", "x1 2-in-1 gen 11", "x9-15p gen 1" };
            for (int i = 0; i < familyBlackList.Length; i++)
            {
                if (family.Contains(familyBlackList[i]))
                {
                     LogUtil.Logger.Info($"familyName:{family},contains {familyBlackList[i]} substring,hit black list,return false.");
                     return false;
                }
            }

            // The plugin answers with items.tap_to_pair, where 2 means supported and 1 means not.
            // A missing items object or field leaves 0, which also gives false.
            var familyAbility = JObject.Parse(EarphoneTwsWrap.Instance.SyncSendMsg(@"abilityTapToPair", ""));
            int ability = 0;
            var item = familyAbility.SelectToken("items");
            if (item != null)
            {
                var haveAbility = item.SelectToken("tap_to_pair");
                if (haveAbility != null)
                {
                    ability = haveAbility.Value<int>();
                }
            }
            return ability == 2;
        }

        private void FixConnectStatus()
        {
        }
             
        private void AncStatusChangeHandle(string data)
        {
        }
       
        /// <summary>
        /// Treats a BLE address change as a fresh status report: it clears the monitor state, then
        /// runs ConnectStatusChangeHandle again with the same data.
        /// </summary>
        private void ReconnectAfterBleAddrChangeHandle(String data)
        {
            LogUtil.Logger.Info($"ReconnectAfterBleAddrChangeHandle...");
 
            //清除
            ClearCoreAddinBleDeviceMonitor();
            //重新连接
            ConnectStatusChangeHandle(data);
        }

        private void ClearCoreAddinBleDeviceMonitor()
        {
        }

        /// <summary>
        /// Sets the shared AutoResetEvent, waking at most one Connect call; the status text is only
        /// logged.
        /// </summary>
        private void ConnectEndHandle(string status) 
        {
            LogUtil.Logger.Info($"[ConnectEndHandle]  Status of the connection by popup:  {status}.   Set ConnectEndEventSignal");
            Instance.ConnectEndEventSignal.Set();
        }

        /// <summary>
        /// Reads the local-machine setting the plugin names; a missing value is reported as "0".
        /// </summary>
        private static String PostOOBEQuietPeriodEndQueryValue(string sInput)
        {
            string retValue = AddinSetting.LocalMachine.Read(sInput);
            if (retValue == null)
            {
                retValue = "0";
            }

            LogUtil.Logger.Info($"[PostOOBEQuietPeriodEndQueryValue] ret is:({retValue})");
            return retValue;
        }
        /// <summary>
        /// PCs that fail either gate ignore popup requests entirely.
        /// </summary>
        private void MsgPopupHandle(string data) 
        {
            if (!_isInWhiteList || !_isAbility)
            {
                return;
            }
            GenericToastPopup(data);
        }

        /// <summary>
        /// Builds the same GetStatus-shaped event as ConnectStatusChangeHandle, but only with
        /// bt_addr and the battery levels. Each missing level reports 0; for example
        /// {"bt_addr":"a1","battery":{"left":80}} gives left 80, right 0 and case 0.
        /// </summary>
        private void BatteryChangeHandle(string data)
        {
            var output = new JObject();
            output["cmd"] = "GetStatus";
            output["error_code"] = 0;

            var parseRes = JObject.Parse(data);

            // bt_addr
            if (parseRes.SelectToken("bt_addr") != null)
            {
                output["bt_addr"] = parseRes.SelectToken("bt_addr").Value<string>();
            }
            else
            {
                output["bt_addr"] = "";
            }

            output["battery_left"] = 0;
            output["battery_right"] = 0;
            output["battery_case"] = 0;

            // battery
            var batteryGroup = parseRes.SelectToken("battery");
            if (batteryGroup != null)
            {
                var batteryLeft = batteryGroup.SelectToken("left");
                var batteryRight = batteryGroup.SelectToken("right");
                var batteryCase = batteryGroup.SelectToken("case");

                if (batteryLeft != null)
                {
                    output["battery_left"] = batteryLeft.Value<int>();
                }

                if (batteryRight != null)
                {
                    output["battery_right"] = batteryRight.Value<int>();
                }

                if (batteryCase != null)
                {
                    output["battery_case"] = batteryCase.Value<int>();
                }
            }

            Evritra.VantageService.Utilities.EventHub.EventArgs.Event @event = new Evritra.VantageService.Utilities.EventHub.EventArgs.Event
            {
                Name = EarphoneTwsEventName,
                EventArgs = output.ToString()
            };
            LogUtil.Logger.Info("Fire Custom Event: Name = " + @event.Name + ", EventArgs = " + @event.EventArgs);
            EventHelper.FireCustomEvent(@event);
        }
        
        /// <summary>
        /// Turns a plugin status push into a GetStatus-shaped custom event and drives side effects
        /// from connect_status. A value of 2 marks BLE as connected, stops the BLE scan and
        /// requests keep-alive. A value of 1 marks BLE as disconnected and cancels keep-alive only
        /// when the classic BT link is also down. Missing fields default to 0 or "".
        /// </summary>
        private void ConnectStatusChangeHandle(string data)
        {
            LogUtil.Logger.Info($"[ConnectStatusChangeHandle] data is:{data}");
            var output = new JObject();
            output["cmd"] = "GetStatus";
            output["error_code"] = 0;

            // Last firmware update result from the registry, 0 when absent; it is included in
            // every status event.
            long prevResult = GetPrevUpdResultFromReg();
            output["prevUpdResult"] = prevResult;

            var input = JObject.Parse(data);

            // bt_addr
            string bleAddr = string.Empty;
            if (null != input["bt_addr"])
            {
                bleAddr = input["bt_addr"].Value<string>();                
            }
            output["bt_addr"] = bleAddr;

            // showTWS
            //默认为0
            output["show_tws"] = 0;
            if (null != input["show_tws"])
            {
                output["show_tws"] = input["show_tws"].Value<int>();
            }

            // connected?
            int connectStatus = 0;
            // connect_status decides both the side effects and which detail branch runs below.
            if (null != input["connect_status"])
            {
                connectStatus = input["connect_status"].Value<int>();
            }
            LogUtil.Logger.Info($"[ConnectStatusChangeHandle] connect_status is:{connectStatus}");
            output["connect_status"] = connectStatus;

            output["model"] = ""; 
            if (null != input["model"])
            {
                output["model"] = input["model"].Value<string>();
            }
            int connectStatusBt = 0;
            if (null != input["connect_status_bt"])
            {
                connectStatusBt = input["connect_status_bt"].Value<int>();
            }
            LogUtil.Logger.Info($"[ConnectStatusChangeHandle] connect_status_bt is:{connectStatusBt}");

            // Read for logging only; no decision below depends on it.
            int connectStatusBle = 0;
            if (null != input["connect_status_ble"])
            {
                connectStatusBle = input["connect_status_ble"].Value<int>();
            }
            LogUtil.Logger.Info($"[ConnectStatusChangeHandle] connect_status_bt is:{connectStatusBle}");

            // The side effects run before the firmware check below, so a status later lowered to 1
            // because of "v0.0.0" has already stopped the scan and requested keep-alive.
            if (connectStatus == 2)
            {
                // Static flag read by StartBleScan; while it is true, BT connect events do not
                // start a scan.
                bleConnected = true;
                StopBleScan(data);
                ToggleKeepAlive(true);
            }
            else if (connectStatus == 1)
            {
                bleConnected = false;
                // Recording the start time here lets the next connected toast pass the time window
                // in NormalConnectedPopupWndHanle once BLE comes back.
                if (_popupAfterBleReconnect == 1)
                {
                    SetBTConnectStartTimeToReg();
                }

                // Keep-alive stays on while the classic BT link is up, even though BLE is down.
                if (connectStatusBt == 0)
                {
                    LogUtil.Logger.Info($"[ConnectStatusChangeHandle] connect_status_bt is 0 (disconnected),will exec ToggleKeepAlive(false)!");
                    ToggleKeepAlive(false);
                }
                else
                { 
                    LogUtil.Logger.Info($"[ConnectStatusChangeHandle] connect_status_bt is 1(connected),don't exec ToggleKeepAlive(false)!");
                }
            }
             

            // Only the connected state makes the three extra plugin queries for settings, battery
            // and firmware.
            if (connectStatus == 2)
            {
                // for tws commands
                var twsStatus = JObject.Parse(EarphoneTwsWrap.Instance.SyncSendMsg("get_tws_status", ""));
                output["switch"] = 0;
                if (twsStatus["switch"] != null)
                {
                    output["switch"] = twsStatus["switch"].Value<int>();
                }
                output["answer_hangup"] = 0;
                if (twsStatus["answer_hangup"] != null)
                {
                    output["answer_hangup"] = twsStatus["answer_hangup"].Value<int>();
                }
                output["low_battery_popup"] = 0;
                if (twsStatus["low_battery_popup"] != null)
                {
                    output["low_battery_popup"] = twsStatus["low_battery_popup"].Value<int>();
                }

                // get battery
                var twsBatt = JObject.Parse(EarphoneTwsWrap.Instance.SyncSendMsg("get_tws_battery", ""));
                
                output["battery_left"] = 0;
                output["battery_right"] = 0;
                output["battery_case"] = 0;

                int battery_left = 0;
                int battery_right = 0;
                
                var batteryGroup = twsBatt.SelectToken("battery");
                
                if (batteryGroup != null)
                {
                    var batteryLeft = batteryGroup.SelectToken("left");
                    var batteryRight = batteryGroup.SelectToken("right");
                    var batteryCase = batteryGroup.SelectToken("case");

                    if (batteryLeft != null)
                    {
                        battery_left = batteryLeft.Value<int>();
                        output["battery_left"] = batteryLeft.Value<int>();
                    }

                    if (batteryRight != null)
                    {
                        battery_right = batteryRight.Value<int>();
                        output["battery_right"] = batteryRight.Value<int>();
                    }

                    if (batteryCase != null)
                    {
                        output["battery_case"] = batteryCase.Value<int>();
                    }
                }

                // get fw_version
                string twsFwVersion = GetTWSFwVersion();
                output["fw_version"] = twsFwVersion;

                int allowUpdate = 1;
                int notAllowUpdReson = 0;
                // Update rule: an earbud at 10 or below gives reason 1; otherwise an earbud at 255
                // gives reason 2. Left 76 and right 79 give allowUpdate 1 with reason 0. Left 255
                // and right 5 give reason 1, because the low check runs first. Missing levels
                // count as 0 and give reason 1.
                if (battery_left <= 10 || battery_right <= 10)
                {
                    allowUpdate = 0;
                    notAllowUpdReson = 1;
                }
                else if (battery_left == 255 || battery_right == 255)
                {
                    allowUpdate = 0;
                    notAllowUpdReson = 2;
                }
                output["allowUpdate"] = allowUpdate;
                output["notAllowUpdReson"] = notAllowUpdReson;

                // A version of "v0.0.0" is reported as connect_status 1, and the changed value
                // also reaches RaiseConnectStatusChangedEvent below.
                if (twsFwVersion == "v0.0.0")
                { 
                    output["connect_status"] = 1;
                    connectStatus=1;
                }
            }
            else if (connectStatus == 1)
            {
                // The disconnected state reports all settings as 0, an empty firmware version and
                // update reason 6.
                output["switch"] = 0;
                output["answer_hangup"] = 0;
                output["low_battery_popup"] = 0;

                // get fw_version
                output["fw_version"] = "";

                output["allowUpdate"] = 0;
                output["notAllowUpdReson"] = 6;
            }

            // For any connect_status other than 1 or 2, neither branch above runs, so the event
            // carries no settings, battery, fw_version or update fields.
            Evritra.VantageService.Utilities.EventHub.EventArgs.Event @event = new Evritra.VantageService.Utilities.EventHub.EventArgs.Event
            {
                Name = EarphoneTwsEventName,
                EventArgs = output.ToString(),
            };
            // Raised with the status after any "v0.0.0" lowering, before the hub event is fired.
            EarphoneTwsEvent.Instance.RaiseConnectStatusChangedEvent(connectStatus);

            LogUtil.Logger.Info("[ConnectStatusChangeHandle] Fire Custom Event: Name = " + @event.Name + ", EventArgs = " + @event.EventArgs);
            int nRet= EventHelper.FireCustomEvent(@event);
            LogUtil.Logger.Info($"[ConnectStatusChangeHandle] 1:After exec EventHelper.FireCustomEvent(),nRet is: = {nRet}!");

            // A non-zero return from FireCustomEvent is treated as failure, and the same event is
            // fired one more time; a second failure is only logged.
            if (nRet != 0)
            {
                //发送事件失败，再发一次
                nRet = EventHelper.FireCustomEvent(@event);
                LogUtil.Logger.Info($"[ConnectStatusChangeHandle] 2:After exec EventHelper.FireCustomEvent(),nRet is: = {nRet}!");
            }
        }

        /// <summary>
        /// Reports a tap-to-pair telemetry event whose value joins DeviceType and PairingTime with
        /// a dash; "A" and "12" give "A-12", and two missing fields give "-". Parsing happens
        /// outside the try, so bad JSON throws to the caller, while telemetry errors are logged.
        /// </summary>
        private void TTPBigDataHandle(string data)
        {
            LogUtil.Logger.Info($"[TTPBigDataHandle] data is:{data}");
            var input = JObject.Parse(data);
            string deviceType = "";
            string pairingTime = "";
            if (input.SelectToken("DeviceType") != null)
            {
                deviceType = input.SelectToken("DeviceType").Value<string>();
            }
            if (input.SelectToken("PairingTime") != null)
            {
                pairingTime = input.SelectToken("PairingTime").Value<string>();
            }

            try
            {
                string eventKey = "Features.HardwareSettings.TaptopairOOBEGuildTap";
                // A new TelemetryLogger is created for each event.
                var telemetryLogger = new TelemetryLogger(_bigDataProductName, _bigDataProductVersion, _bigDataCommonAppKey);
                telemetryLogger.LogEvent("event", new Dictionary<string, object> { { eventKey, deviceType + "-" + pairingTime } }, null);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"[TTPBigDataHandle] TelemetryLoggerReport exception: {ex}");
            }
        }

        /// <summary>
        /// Asks the plugin for the BLE address paired with a BT address, then turns the decimal
        /// reply into the dashed hex form.
        /// </summary>
        private string GetCoreAddinFormatBleAddrByBtAddr(string bt_addr)
        {
            string bleAddr = EarphoneTwsWrap.Instance.SyncSendMsg("get_ble_by_bt", bt_addr);
            string hexFormattedBleAddr = GetCoreAddinFormatBleAddrByBleAddr(bleAddr);
            LogUtil.Logger.Info("GetCoreAddinFormatBleAddrByBtAddr: btAddr = " + bt_addr + ", bleAddr = " + bleAddr + ", hexFormattedBleAddr = " + hexFormattedBleAddr);
            return hexFormattedBleAddr;
        }

        /// <summary>
        /// Reverses the dashed hex form to a decimal string: "12-34" becomes "1234", which is read
        /// as hex 0x1234 and gives "4660". Null or empty input returns "". Text that is not hex
        /// makes Convert.ToUInt64 throw.
        /// </summary>
        private string GetBleAddrByCoreAddinFormatBleAddr(string hexFormattedBleAddr)
        {
            string bleAddr = string.Empty;
            if (!string.IsNullOrEmpty(hexFormattedBleAddr))
            {
                bleAddr = Convert.ToUInt64(hexFormattedBleAddr.Replace("-", string.Empty).ToLower(), 16).ToString();
            }
            LogUtil.Logger.Info("GetBleAddrByCoreAddinFormatBleAddr: hexFormattedBleAddr = " + hexFormattedBleAddr + ",  bleAddr = " + bleAddr);
            return bleAddr;
        }

        /// <summary>
        /// Converts a decimal string to dashed uppercase hex: "4660" is 0x1234, which gives "1234"
        /// and then "12-34". No zero padding is added, so an odd digit count leaves one char at the
        /// end; 0x12345 gives "12-34-5". Non-numeric input throws from Convert.ToInt64.
        /// </summary>
        private string GetCoreAddinFormatBleAddrByBleAddr(string bleAddr)
        {
            string hexFormattedBleAddr = string.Empty;
            if (!string.IsNullOrEmpty(bleAddr))
            {
                hexFormattedBleAddr = Regex.Replace(Convert.ToInt64(bleAddr).ToString("X"), "(.{2})", "$0-").TrimEnd('-');
                hexFormattedBleAddr = hexFormattedBleAddr.ToUpper();
            }
            LogUtil.Logger.Info("GetCoreAddinFormatBleAddrByBleAddr: bleAddr = " + bleAddr + ", hexFormattedBleAddr = " + hexFormattedBleAddr);
            return hexFormattedBleAddr;
        }

        /// <summary>
        /// Puts a dash after every two chars and uppercases the result, so "a1b2c3d4e5f6" becomes
        /// "A1-B2-C3-D4-E5-F6". A null address throws from Regex.Replace.
        /// </summary>
        internal string BtAddrToCoreAddinFormat(string bt_addr)
        {
            return Regex.Replace(bt_addr, "(.{2})", "$0-").TrimEnd('-').ToUpper();
        }

        /// <summary>
        /// Keeps only advertisements with a known vendor id and product id, and only product ids
        /// allowed for this PC's family, then forwards a compact JSON to the plugin. A missing
        /// VendorId or ProductId becomes "" and fails the filter.
        /// </summary>
        internal void BleAdvertisementEventHandle(Evritra.VantageService.Utilities.EventHub.EventArgs.Event @event)
        {
            if (!_isInWhiteList || !_isAbility)
            {
                return;
            }

            var input = JObject.Parse(@event.EventArgs);
            string productId = "";
            if (input.SelectToken("ProductId") != null)
            {
                productId = input.SelectToken("ProductId").Value<string>();
            }
            string vendorId = "";
            if (input.SelectToken("VendorId") != null)
            {
                vendorId = input.SelectToken("VendorId").Value<string>();
            }

            if (!_vendorIdSet.Contains(vendorId) || !_productId2Model.ContainsKey(productId))
            {
                LogUtil.Logger.Info("_vendorIdSet does not contains " + vendorId + " or _productId2Model does not ContainsKey " + productId + "  !");
                return;
            }

            if (!IsPidAndFamilyNameAllowRun(productId))
            {
                LogUtil.Logger.Info("TWS PID " + productId + ") is not allow run in this PC,please check familyname config!");
                return;
            }

            string value = "";
            if (input.SelectToken("BluetoothAddress") != null)
            {
                value = input.SelectToken("BluetoothAddress").Value<string>();
            }
            // Dashes are removed and the text lowercased; this is the form the plugin receives as
            // btAddr.
            string btAddr = value.Replace("-", string.Empty).ToLower();

            ulong bleAddr = 0;
            if (input.SelectToken("BluetoothLEAddress") != null)
            {
                bleAddr = input.SelectToken("BluetoothLEAddress").Value<ulong>();
            }

            value = "";
            if (input.SelectToken("BLEAdvertisementData") != null)
            {
                value = input.SelectToken("BLEAdvertisementData").Value<string>();
            }
            // The advertisement hex gets the same normalisation; the fixed offsets below index
            // this normalised string.
            string advData = value.Replace("-", string.Empty).ToLower();

            var output = new JObject();
            output["btAddr"] = btAddr;
            output["bleAddr"] = bleAddr;
            // Fixed slices of the hex text: chars 10-11 become sequenceId, 12-17 batteryInfor and
            // 30-31 isPairing. The data needs at least 32 hex chars, or Substring throws
            // ArgumentOutOfRangeException.
            output["sequenceId"] = advData.Substring(10, 2);
            output["batteryInfor"] = advData.Substring(12, 6);
            output["isPairing"] = advData.Substring(30, 2);
            // The indexer cannot miss here, because the ContainsKey check above has already
            // passed.
            output["model"] = _productId2Model[productId];
            output["ProductId"] = productId;
            output["VendorId"] = vendorId;
            EarphoneTwsWrap.Instance.SyncSendMsg("ble_advertisement_handle", output.ToString());
        }

        /// <summary>
        /// Records the connect start time first, so a connected toast that follows can pass the
        /// time window. It then tells the plugin the device is Connected (3) and asks for a BLE
        /// scan, which StartBleScan skips while BLE is already connected.
        /// </summary>
        internal void BtDeviceConnectedEventHandle(Evritra.VantageService.Utilities.EventHub.EventArgs.Event @event)
        {
            if (!_isInWhiteList || !_isAbility)
            {
                return;
            }

            SetBTConnectStartTimeToReg();

            var output = new JObject();
            // EventArgs is a JSON string value holding the MAC; "A1-B2-C3" becomes "a1b2c3".
            output["btMac"] = SerializeUtil.Serialization<string>.FromJson(@event.EventArgs).Replace("-", string.Empty).ToLower();
            output["status"] = (int)DeviceStatus.Connected;
            EarphoneTwsWrap.Instance.SyncSendMsg("bt_status_change", output.ToString());

            StartBleScan(@event);
        }

        /// <summary>
        /// A removal reports status Removed (5) with the same MAC normalisation; no scan or popup
        /// handling follows.
        /// </summary>
        internal void BtDeviceRemovedEventHandle(Evritra.VantageService.Utilities.EventHub.EventArgs.Event @event)
        {
            if (!_isInWhiteList || !_isAbility)
            {
                return;
            }

            var output = new JObject();
            output["btMac"] = SerializeUtil.Serialization<string>.FromJson(@event.EventArgs).Replace("-", string.Empty).ToLower();
            output["status"] = (int)DeviceStatus.Removed;
            EarphoneTwsWrap.Instance.SyncSendMsg("bt_status_change", output.ToString());
        }

        /// <summary>
        /// Forwards the event args unchanged, then blocks the calling thread for 20 seconds before
        /// returning.
        /// </summary>
        internal void TapToPairEventHandle(Evritra.VantageService.Utilities.EventHub.EventArgs.Event @event)
        {
            string eventArgs = @event.EventArgs;
            EarphoneTwsWrap.Instance.SyncSendMsg("TapToPairEvent", eventArgs);
            LogUtil.Logger.Info("[TapToPairEventHandle] Before Sleep(20 * 1000)...");
            System.Threading.Thread.Sleep(20 * 1000);
            LogUtil.Logger.Info("[TapToPairEventHandle] After Sleep(20 * 1000)...");
        }

        /// <summary>
        /// The default is 10 minutes, 600,000 ms. A positive OobeTime10MinutesInterval_Debug value
        /// in seconds overrides it, so 30 gives 30,000 ms. Zero, negative, missing or unparsable
        /// values keep the default.
        /// </summary>
        internal long GetExtraTimeInterval()
        {
            long extraTime = 10 * 60 * 1000;
            long nValue = 0;
            if (GetRegValue(Registry.CurrentUser, _keyEarphoneTWS, @"OobeTime10MinutesInterval_Debug", out nValue) && nValue > 0)
            {
                extraTime = nValue * 1000;
            }
            return extraTime;
        }

        /// <summary>
        /// Blocks for 3 seconds, stores the OOBE times, then blocks for GetExtraTimeInterval, about
        /// 603 seconds in total by default. If tap-to-pair is not supported, a registry value named
        /// after this method is set to 0 and nothing is sent. Otherwise PairModeUI 1 and
        /// OOBEFinished 0 are stored before the plugin gets the original args.
        /// </summary>
        internal void PostOOBEQuietPeriodEndEventHandle(Evritra.VantageService.Utilities.EventHub.EventArgs.Event @event)
        {
            string eventArgs = @event.EventArgs;
            System.Threading.Thread.Sleep(3000);
            SavePostOOBEQuietPeriodEndEventParam(eventArgs);

            long extraTime = GetExtraTimeInterval();
            LogUtil.Logger.Info($"[PostOOBEQuietPeriodEndEventHandle] LExtarTime is:{extraTime}");
            // The int cast holds for intervals up to 2,147,483,647 ms.
            System.Threading.Thread.Sleep((int)extraTime);
            LogUtil.Logger.Info($"[PostOOBEQuietPeriodEndEventHandle] After Sleep({extraTime}) milliseconds");

            if (!GetTapToPairAbility())
            {
                SaveValueToReg("PostOOBEQuietPeriodEndEventHandle", 0);
                LogUtil.Logger.Info("[PostOOBEQuietPeriodEndEventHandle] GetTapToPairAbility() return false,no taptopair ability,return.");
                return;
            }

            int pairModeUI = 1;
            int oobeFinished = 0;
            SavePairModeUIToReg(pairModeUI);
            SaveOOBEFinishedToReg(oobeFinished);
            EarphoneTwsWrap.Instance.SyncSendMsg("PostOOBEQuietPeriodEnd", eventArgs);
        }

        /// <summary>
        /// DateParseHandling.None keeps OOBECompleteTime as the exact text sent, instead of a
        /// DateTime that would be written back in another format. Each field is written only when
        /// present, so a missing one keeps its earlier stored value.
        /// </summary>
        internal void SavePostOOBEQuietPeriodEndEventParam(string sEventArgs)
        {
            JsonTextReader reader = new JsonTextReader(new StringReader(sEventArgs));
            reader.DateParseHandling = DateParseHandling.None;
            JObject input = JObject.Load(reader);

            if (input.SelectToken("OOBECompleteTime") != null)
            {
                string oobeCompleteTime = input.SelectToken("OOBECompleteTime").Value<string>();
                AddinSetting.LocalMachine.Write(@"OOBECompleteTime", oobeCompleteTime);
                LogUtil.Logger.Info("[SavePostOOBEQuietPeriodEndEventParam] OOBECompleteTime is " + oobeCompleteTime + ".");
            }

            if (input.SelectToken("QuietPeriodSpan") != null)
            {
                string quietPeriodSpan = input.SelectToken("QuietPeriodSpan").Value<string>();
                AddinSetting.LocalMachine.Write(@"QuietPeriodSpan", quietPeriodSpan);
                LogUtil.Logger.Info("[SavePostOOBEQuietPeriodEndEventParam] QuietPeriodSpan is " + quietPeriodSpan + ".");
            }
        }

        /// <summary>
        /// Dismisses any connected toast before reporting the device to the plugin as Paired (2).
        /// </summary>
        internal void BtDeviceDisconnectedEventHandle(Evritra.VantageService.Utilities.EventHub.EventArgs.Event @event)
        {
            if (!_isInWhiteList || !_isAbility)
            {
                return;
            }

            DismissConnectedToastPopupWndInBtDisconnected();

            var output = new JObject();
            output["btMac"] = SerializeUtil.Serialization<string>.FromJson(@event.EventArgs).Replace("-", string.Empty).ToLower();
            output["status"] = (int)DeviceStatus.Paired;
            EarphoneTwsWrap.Instance.SyncSendMsg("bt_status_change", output.ToString());
        }

        /// <summary>
        /// After dashes are removed and the text lowercased, chars 4-7 must equal the constant;
        /// everything from char 12 on then goes to the plugin as notify_handle. Values shorter than
        /// 8 chars throw in Substring, and a match shorter than 12 chars throws at Substring(12).
        /// </summary>
        internal void CharacteristicValueChangeEventHandle(Evritra.VantageService.Utilities.EventHub.EventArgs.Event @event)
        {
            if (!_isInWhiteList || !_isAbility)
            {
                return;
            }

            var input = JObject.Parse(@event.EventArgs);
            string value = "";
            if (input.SelectToken("CharacteristicValue") != null)
            {
                value = input.SelectToken("CharacteristicValue").Value<string>();
            }
            string characteristicValue = value.Replace("-", string.Empty).ToLower();

            if (characteristicValue.Substring(4, 4) == "0a86")
            {
                EarphoneTwsWrap.Instance.SyncSendMsg("notify_handle", characteristicValue.Substring(12));
            }
        }

        /// <summary>
        /// Routes a toast button click to the handler for the toast that raised it. The
        /// notification id is uppercased to match the uppercase id constants; clicks on any other
        /// toast are ignored.
        /// </summary>
        internal void MessagingNotificationEventHandle(Evritra.VantageService.Utilities.EventHub.EventArgs.Event @event)
        {
            LogUtil.Logger.Info("Enter MessagingNotificationEventHandle()...");
            if (!_isInWhiteList || !_isAbility)
            {
                LogUtil.Logger.Info("Error _isInWhiteList == false || _isAbility == false!!!");
                return;
            }

            var input = JObject.Parse(@event.EventArgs);
            string notificationId = "";
            if (input.SelectToken("notificationId") != null)
            {
                notificationId = input.SelectToken("notificationId").Value<string>();
                notificationId = notificationId.ToUpper();
            }

            string notificationArguments = "";
            if (input.SelectToken("notificationArguments") != null)
            {
                notificationArguments = input.SelectToken("notificationArguments").Value<string>();
            }

            // Pulls the buttonClicked value out of the "&"-separated argument string; see
            // GetNotificationArgumentsDictionary.
            string buttonClicked = GetbuttonClickedValue(notificationArguments);
            if (notificationId == _firstConnectPopupToastId_SMB || notificationId == _firstConnectPopupToastId_CONSUMER)
            {
                FirstConnectPopupActionHandle(buttonClicked);
            }
            else if (notificationId == _connectedPopupToastId_SMB || notificationId == _connectedPopupToastId_CONSUMER)
            {
                ConnectedPopupActionHandle(buttonClicked);
            }
        }

        /// <summary>
        /// Static BLE connected flag set by ConnectStatusChangeHandle and read by StartBleScan.
        /// </summary>
        static bool bleConnected = false;

        /// <summary>
        /// Notification ids are uppercased before they are compared with these constants, so the
        /// constants must stay uppercase. Each SMB and consumer pair maps to the same popup type.
        /// </summary>
        private const string _firstConnectPopupToastId_SMB = @"92C804A9-6667-4272-B09B-3AC6206F6848";
        private const string _firstConnectPopupToastId_CONSUMER = @"CD77A892-8BDE-41FD-AB20-4220C3550536";

        private const string _connectedPopupToastId_SMB = @"D393823A-C9E9-4988-BF72-091B1E1AF966";
        private const string _connectedPopupToastId_CONSUMER = @"B67A26EE-C7EC-46B8-BABA-D3BD62021BCB";

        /// <summary>
        /// Relative to Registry.CurrentUser; holds toast dialog ids, timestamps, debug intervals
        /// and OOBE flags.
        /// </summary>
        const string _keyEarphoneTWS = @"Software\Evritra\VantageService\AddinData\SmartNoiseCancellingAddin\EarphoneTWS";

        /// <summary>
        /// One shared one-shot timer that dismisses the connected toast; each new connected toast
        /// reuses and reschedules it.
        /// </summary>
        private static System.Timers.Timer _connectedToastWndDisplayTimer;

        /// <summary>
        /// Popup kinds chosen by GetToastPopupWndType from the toast id; UnknowPopup makes
        /// ToastPopupWndMain return false.
        /// </summary>
        public enum ToastPopupWndType
        {
            UnknowPopup = 0,
            FirstPopup = 1,
            ConnectedPopup = 2
        }

        /// <summary>
        /// Key under Registry.CurrentUser whose string value SmartShare holds "1" or "0" for
        /// tap-to-pair ability.
        /// </summary>
        private const string _keySmartShare = @"Software\Evritra\VantageService\Routes\Capability\smartshare";

        //Get the installation path and name of the SmartConnect APP
        private const string _keySmartConnect = @"Software\Evritra\ReadyFor";

        /// <summary>
        /// Target passed to Process.Start when the local machine has no _keySmartConnect key.
        /// </summary>
        private const string _urlSmartConnect = @"https://apps.microsoft.com/detail/xp8jrf5sxv03zm?hl=zh-CN&gl=CN";

        /// <summary>
        /// Set in the constructor from _mtCode; when it is false, lauch_smart_connect returns
        /// "false" at once.
        /// </summary>
        private bool _isInSmartConnectWhiteList;

        /// <summary>
        /// Hands a toast id and field map to a new thread that queues the message with
        /// MessagingHelper, so the caller never waits on the queue. Results are only logged.
        /// </summary>
        public class ToastPopupWndByQueueMessage
        {
            public string m_ToastID = "";
            public Dictionary<string, string> m_toastDict = new Dictionary<string, string>();

            /// <summary>
            /// Starts one new foreground thread per call; nothing joins it.
            /// </summary>
            public void StartThread()
            {
                // 新建线程
                Thread otherThread = new Thread(ToastPopupWndThreadMethod);
                // 启动线程
                otherThread.Start();
            }

            private void ToastPopupWndThreadMethod()
            {
                // An empty map is passed as null rather than as an empty dictionary.
                if (m_toastDict.Count() > 0)
                {
                    LogUtil.Logger.Info("before exec MessagingHelper.QueueMessage(sID, dict1),sID is:" + m_ToastID);

                    foreach (KeyValuePair<string, string> kvp in m_toastDict)
                    {
                        LogUtil.Logger.Info("dict1.Key = " + kvp.Key + ", dict1.Value = " + kvp.Value);
                    }

                    // Both branches pass _associatedAppForConsumer as the associated app.
                    if (MessagingHelper.QueueMessage(m_ToastID, m_toastDict, _associatedAppForConsumer))
                    {
                        LogUtil.Logger.Info("MessagingHelper.QueueMessage(sID, dict1)() success,queued by GenericMessagingAddin, and will be display later!!sID = " + m_ToastID);
                    }
                    else
                    {
                        LogUtil.Logger.Info("MessagingHelper.QueueMessage(sID, dict1) fail!sID = " + m_ToastID);
                    }
                }
                else
                {
                    if (MessagingHelper.QueueMessage(m_ToastID, null, _associatedAppForConsumer))
                    {
                        LogUtil.Logger.Info("QueueMessage() success,queued by GenericMessagingAddin, and will be display later!!sID = " + m_ToastID);
                    }
                    else
                    {
                        LogUtil.Logger.Info("QueueMessage() fail!sID = " + m_ToastID);
                    }
                }
            }
        }

        
        /// <summary>
        /// "Connect" asks the plugin to connect with an empty payload; "Dismiss" and every other
        /// value only log.
        /// </summary>
        public void FirstConnectPopupActionHandle(string buttonClicked) 
        {
            LogUtil.Logger.Info("Enter FirstConnectPopupActionHandle(" + buttonClicked + ")...");
            string result = "";
            if (buttonClicked == "Connect")
            {
                result = EarphoneTwsWrap.Instance.SyncSendMsg("connect", "");
            }
            else if (buttonClicked == "Dismiss")
            {
            }

            LogUtil.Logger.Info("FirstConnectPopupActionHandle: result = " + result);
        }

        /// <summary>
        /// "Connect" opens the audio page through the custom URI scheme, "NotToday" stores the
        /// hide-for-today timestamp, and other values are ignored.
        /// </summary>
        public void ConnectedPopupActionHandle(string buttonClicked)
        {

            LogUtil.Logger.Info("Enter ConnectedPopupActionHandle(" + buttonClicked + ")...");
            if (buttonClicked == "Connect")
            {
                // The returned operation is not awaited, so this returns before the launch
                // completes.
                Windows.System.Launcher.LaunchUriAsync(new Uri("evritra-vantage3:audio"));
            }
            else if (buttonClicked == "Dismiss")
            {
            }
            else if (buttonClicked == "NotToday")
            {
                HideForTodayHandle();
            } 
        }

        /// <summary>
        /// A non-zero or missing error_code returns the plugin reply unchanged. Otherwise a new
        /// JSON is built with cmd GetBattery, the three levels (0 when missing) and error_code 0.
        /// </summary>
        internal string GetBattery()
        {
            //param: {}
            /*
             * success:
             * {
             *  "battery_case": 0,
                "battery_left": 76,
                "battery_right": 79,
                "cmd": "GetBattery",
                "error_code": 0
                ....
                }
             */

            var output = new JObject();
            output["cmd"] = "GetBattery";

            var result = EarphoneTwsWrap.Instance.SyncSendMsg("get_tws_battery", "");
            var parseRes = JObject.Parse(result);

            // error code
            int errorCode = 1;
            // Defaults to 1, so a reply without error_code is passed through as it is.
            if (null != ((JObject)parseRes)["error_code"])
            {
                errorCode = ((JObject)parseRes)["error_code"].Value<int>();
            }

            if (errorCode != 0)
            {
                return result;
            }

            output["battery_left"] = 0;
            output["battery_right"] = 0;
            output["battery_case"] = 0;

            // battery
            var batteryGroup = parseRes.SelectToken("battery");
            if (batteryGroup != null)
            {
                var batteryLeft = batteryGroup.SelectToken("left");
                var batteryRight = batteryGroup.SelectToken("right");
                var batteryCase = batteryGroup.SelectToken("case");

                if (batteryLeft != null)
                {
                    output["battery_left"] = batteryLeft.Value<int>();
                }

                if (batteryRight != null)
                {
                    output["battery_right"] = batteryRight.Value<int>();
                }

                if (batteryCase != null)
                {
                    output["battery_case"] = batteryCase.Value<int>();
                }
            }

            output["error_code"] = 0;

            return output.ToString();
        }

        /// <summary>
        /// Polled counterpart of ConnectStatusChangeHandle with the same fields. It asks the plugin
        /// for get_tws_connect itself, does not touch scanning or keep-alive, and keeps
        /// connect_status as reported even for firmware "v0.0.0".
        /// </summary>
        internal string GetStatus()
        {
            //param: {}
            /*
             * success:
             * {
             *  "answer_hangup": 0,
                "battery_case": 0,
                "battery_left": 76,
                "battery_right": 79,
                "cmd": "GetStatus",
                "connect_status": 0,
                "error_code": 0,
                "low_battery_popup": 0,
                "subtype": "A080",
                "switch": 0
                }
             */

            var output = new JObject();
            output["cmd"] = "GetStatus";
            LogUtil.Logger.Info($"Enter GetStatus()...");
            long prevResult = GetPrevUpdResultFromReg();
            output["prevUpdResult"] = prevResult;

            // Only a PC that passes both gates asks the plugin; connect_status values other than 1
            // and 2 get no detail fields.
            if (_isInWhiteList && _isAbility)
            {

                var resultConnect = EarphoneTwsWrap.Instance.SyncSendMsg("get_tws_connect", "");
                LogUtil.Logger.Info($"Call get_tws_connect，return connect is:({resultConnect})...");
                var parseRes = JObject.Parse(resultConnect);

                // bt_addr
                output["bt_addr"] = "";
                if (parseRes.SelectToken("bt_addr") != null)
                {
                    output["bt_addr"] = parseRes.SelectToken("bt_addr").Value<string>();
                }

                // showTWS
                output["show_tws"] = 0;
                if (parseRes.SelectToken("show_tws") != null)
                {
                    output["show_tws"] = parseRes.SelectToken("show_tws").Value<int>();
                }

                // connected?
                int connectStatus = 0;
                if (parseRes.SelectToken("connect_status") != null)
                {
                    connectStatus = parseRes.SelectToken("connect_status").Value<int>();
                }
                LogUtil.Logger.Info($"connect_status is:({connectStatus})...");
                output["connect_status"] = connectStatus;

                // subtype
                output["model"] = "";
                if (parseRes.SelectToken("model") != null)
                {
                    output["model"] = parseRes.SelectToken("model").Value<string>();
                }

                // Follows the same connected-branch rules as ConnectStatusChangeHandle, including
                // the battery thresholds for allowUpdate.
                if (connectStatus == 2)
                {
                    var twsStatus = JObject.Parse(EarphoneTwsWrap.Instance.SyncSendMsg("get_tws_status", ""));
                    output["switch"] = 0;
                    if (twsStatus["switch"] != null)
                    {
                        output["switch"] = twsStatus["switch"].Value<int>();
                    }
                    output["answer_hangup"] = 0;
                    if (twsStatus["answer_hangup"] != null)
                    {
                        output["answer_hangup"] = twsStatus["answer_hangup"].Value<int>();
                    }
                    output["low_battery_popup"] = 0;
                    if (twsStatus["low_battery_popup"] != null)
                    {
                        output["low_battery_popup"] = twsStatus["low_battery_popup"].Value<int>();
                    }

                    // get battery
                    var twsBatt = JObject.Parse(EarphoneTwsWrap.Instance.SyncSendMsg("get_tws_battery", ""));
                    int battery_left = 0;
                    int battery_right = 0;
                    output["battery_left"] = 0;
                    output["battery_right"] = 0;
                    output["battery_case"] = 0;
                    var batteryGroup = twsBatt.SelectToken("battery");
                    if (batteryGroup != null)
                    {
                        var batteryLeft = batteryGroup.SelectToken("left");
                        var batteryRight = batteryGroup.SelectToken("right");
                        var batteryCase = batteryGroup.SelectToken("case");

                        if (batteryLeft != null)
                        {
                            battery_left = batteryLeft.Value<int>();
                            output["battery_left"] = batteryLeft.Value<int>();
                        }

                        if (batteryRight != null)
                        {
                            battery_right = batteryRight.Value<int>();
                            output["battery_right"] = batteryRight.Value<int>();
                        }

                        if (batteryCase != null)
                        {
                            output["battery_case"] = batteryCase.Value<int>();
                        }
                    }

                    // get fw_version
                    output["fw_version"] = GetTWSFwVersion();

                    int allowUpdate = 1;
                    int notAllowUpdReson = 0;
                    // Left 9 and right 90 give reason 1; left 255 and right 255 give reason 2.
                    if (battery_left <= 10 || battery_right <= 10)
                    {
                        allowUpdate = 0;
                        notAllowUpdReson = 1;
                    }
                    else if (battery_left == 255 || battery_right == 255)
                    {
                        allowUpdate = 0;
                        notAllowUpdReson = 2;
                    }
                    output["allowUpdate"] = allowUpdate;
                    output["notAllowUpdReson"] = notAllowUpdReson;

                }
                else if (connectStatus == 1)
                {
                    output["switch"] = 0;
                    output["answer_hangup"] = 0;
                    output["low_battery_popup"] = 0;

                    // get fw_version
                    output["fw_version"] = "";

                    output["allowUpdate"] = 0;
                    output["notAllowUpdReson"] = 6;
                }
            }
            else
            {
                //无权限直接设置 show_tws为1，等于 TWS未发现
                output["show_tws"] = 1;
                output["fw_version"] = "";
                output["allowUpdate"] = 0;
                // The reason is 5, 4 or 3 depending on which gate failed; see
                // GetNotAllowUpdReson1.
                output["notAllowUpdReson"] = GetNotAllowUpdReson1();
            }

            // Applied last, so it overrides every branch above, including the one for gated-out
            // PCs.
            if (_twsFwUpdRemoveFromShelf == 1)
            {
                output["allowUpdate"] = 0;
                output["notAllowUpdReson"] = 7;
            }

            output["error_code"] = 0;

            return output.ToString();
        }

        /// <summary>
        /// Maps option to a plugin action; for an unknown option the action stays empty and the
        /// value is still sent. The plugin reply is not read, and the response echoes option and
        /// value with error_code 0.
        /// </summary>
        internal string SetEarphone(string payload)
        {
            // param: {"option":"xxx", "value":"xxx"}
            // success:
            // {"cmd":"SetEarphone","error_code":0,"option":"xxx","value":"xxx"}

            var sets = JObject.Parse(payload);
            string option = "";
            if (null != ((JObject)sets)["option"])
            {
                option = ((JObject)sets)["option"].Value<string>();
            }
            string value = "";
            if (null != ((JObject)sets)["value"])
            {
                value = ((JObject)sets)["value"].Value<string>();
            }

            string action = string.Empty;
            if (option == "switch")
            {
                action = "set_tws_switch";
            }
            else if (option == "answer_hangup")
            {
                action = "set_tws_answer_hangup";
            }
            else if (option == "low_battery_popup")
            {
                action = "set_tws_low_battery_popup";
            }

            var result = EarphoneTwsWrap.Instance.SyncSendMsg(action, value);

            var output = new JObject();
            output["cmd"] = "SetEarphone";
            output["option"] = option;
            output["value"] = value;
            output["error_code"] = 0;

            return output.ToString();
        }

        /// <summary>
        /// Sends connect, then blocks for up to 10,000 ms until ConnectEndHandle sets the signal.
        /// The response reports error_code 0 whether the signal arrived or the wait timed out.
        /// </summary>
        internal string Connect(string payload)
        {
            var result = EarphoneTwsWrap.Instance.SyncSendMsg("connect", payload);

            var output = new JObject();
            output["cmd"] = "Connect";
            output["error_code"] = 0;

            // WaitOne consumes the signal, so each ConnectEnd releases only one waiting Connect.
            if (ConnectEndEventSignal.WaitOne(10000))
            {
                LogUtil.Logger.Info("Get ConnectEndEventSignal, Exit waiting.");
            }
            else
            {
                LogUtil.Logger.Info("Waiting for ConnectEndEventSignal timeout, Exit waiting.");
            }
            return output.ToString();
        }

        /// <summary>
        /// Sends uninstall_resetsetting with an empty payload; the reply is not used.
        /// </summary>
        internal void Uninstall()
        {
            var result = EarphoneTwsWrap.Instance.SyncSendMsg("uninstall_resetsetting", "");
        }

        internal void SimulateLowBattery()
        {
            var result = EarphoneTwsWrap.Instance.SyncSendMsg("simulate_low_battery", "");
        }

        internal void SimulateLowBatteryEx(string payload)
        {
            var result = EarphoneTwsWrap.Instance.SyncSendMsg("simulate_low_battery_ex", payload);
        }

        /// <summary>
        /// Logs the action and data, then returns the plugin's raw reply.
        /// </summary>
        public string SendMsgToPlugin(string action, string data = "")
        {
            LogUtil.Logger.Info("SendMsgToPlugin: action=" + action + ", data=" + data);
            return EarphoneTwsWrap.Instance.SyncSendMsg(action, data);
        }

        /// <summary>
        /// Maps A07C to the consumer set and A089 to the SMB set by reference, so later additions
        /// to those sets also show up through this map.
        /// </summary>
        private void InitDictionary1()
        {
            _productId2FamilySet = new Dictionary<string, HashSet<string>>();
            _productId2FamilySet.Add("A07C", _includeFamily);
            _productId2FamilySet.Add("A089", _includeFamilySMB);
        }

        /// <summary>
        /// Returns true when the lowercased family starts with, or matches case-insensitively as a
        /// regex, any entry in the product's set. Null, empty or unmapped ids return false, as does
        /// an empty set. Every entry is tried, because a match does not end the loop.
        /// </summary>
        internal bool IsPidAndFamilyNameAllowRun(String productId)
        {
            bool bIsMatch = false;
            if ((null == productId) || (productId == "") || (!_productId2FamilySet.ContainsKey(productId)))
            {
                return bIsMatch;
            }
            var sf = _familyName.ToLower();
            foreach (String f in _productId2FamilySet[productId])
            {
                if (sf.StartsWith(f))
                {
                    LogUtil.Logger.Info(@"Device Family : " + sf + ", In the FamilyNameSet.");
                    bIsMatch = true;
                }

                if (Regex.IsMatch(sf, f, RegexOptions.IgnoreCase))
                {
                    LogUtil.Logger.Info(@"Device Family : " + sf + ", In the FamilyNameSet,by Regex.");
                    bIsMatch = true;
                }
            }

            return bIsMatch;
        }

        /// <summary>
        /// Two conditions must hold: the family starts with a consumer prefix, and the trailing
        /// number read from the end is 8 or more. A family shorter than 6 chars never matches.
        /// </summary>
        private bool IsFamilyNameMatchX80AndLater(string sFamilyName)
        {
            bool bRet = false;
            bool bHasFamilyName = false;
            foreach (string f in this._includeFamily)
            {
                if (sFamilyName.StartsWith(f))
                {
                    bHasFamilyName = true;
                    break;
                }
            }

            //1.命名规则是：前面有车型代号(Yoga/Thinkpad/IdeaPad/Thinkbook)，后面有8/9/...的数字，然后跟着一个或两个字母就是 X 80 及以后的车型，例如：Evritra Yoga 9 14IMH9, Evritra Yoga 7 14IAH7,   X1 Yoga Gen 8,  Evritra Yoga Pro 7 14ASP9,  Evritra Yoga Pro 9 14IMH9
            //2.有最后两位数是4/5/6的，属于投影类机型，例如星桥, Ivy Bridge 项目，就把它当作 X70 或之前的机型

            if ( bHasFamilyName && (sFamilyName.Length >= 6) )
            {
                //结尾两个字符中可能是1个定语
                bool bLastCharHasSingleByte = Char.IsLetter(sFamilyName[sFamilyName.Length - 1]);

                // A trailing letter moves the window one char to the left: "abcd 10a" gives offset
                // 1, the pair "10" and the value 10, which matches.
                int nLastCharOffset = 0;
                if (bLastCharHasSingleByte)
                {
                    nLastCharOffset = 1;
                }
                // Worked example: for "evritra yoga 9 14imh9" the last character is a digit, so the
                // offset is 0. The last two characters are "h9", which is not all digits. The
                // fallback single character "9" is a digit, so the parsed value is 9, which is at
                // least 8, and the family counts as matching.
                string sLastTwoByte = sFamilyName.Substring(sFamilyName.Length - 2 - nLastCharOffset, 2);
                string sLastThreeByte = sFamilyName.Substring(sFamilyName.Length - 1 - nLastCharOffset, 1);
                // The pair is used when both chars are digits; otherwise the single char is tried.
                // "abcd 7" reads "7" and fails, "abcd 14" reads "14" and passes, and "abcd gen x"
                // reads neither, stays at 0 and fails.
                bool bLastTwoByteAllIsDigit = IsALLDigitChar(sLastTwoByte);
                bool bLastThreeByteAllIsDigit = IsALLDigitChar(sLastThreeByte);
                int nLastTwoByteConvertToInt = 0;
                int nLastTwoByteStrLength = 0;

                if (bLastTwoByteAllIsDigit)
                {
                    nLastTwoByteConvertToInt = int.Parse(sLastTwoByte);
                    nLastTwoByteStrLength = sLastTwoByte.Length;
                }
                else if (bLastThreeByteAllIsDigit)
                {
                    nLastTwoByteConvertToInt = int.Parse(sLastThreeByte);
                    nLastTwoByteStrLength = sLastThreeByte.Length;
                }
                
                if (nLastTwoByteConvertToInt >= 8)
                {
                    // With a length of at least 6, the start index stays at 0 or above, because at
                    // most 1+2+3 chars are subtracted.
                    string sLastBytesExceptLastTwoBytes = sFamilyName.Substring(sFamilyName.Length - nLastCharOffset - nLastTwoByteStrLength - 3, 3);
                    bRet = true;
                }
            } 
            return bRet;
        }
        /// <summary>
        /// Returns true when every char passes Char.IsDigit; an empty string also returns true.
        /// </summary>
        bool IsALLDigitChar(string sInput)
        {
            bool result = true;
            // 循环遍历字符串中的每个字符
            for (int i = 0; i < sInput.Length; i++)
            {
                if (!Char.IsDigit(sInput[i]))
                {
                    // 如果不是数字，修改result变量并退出循环
                    result = false;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns true when every char passes Char.IsLetter; an empty string also returns true.
        /// </summary>
        bool IsALLLetterChar(string sInput)
        {
            bool result = true;
            // 循环遍历字符串中的每个字符
            for (int i = 0; i < sInput.Length; i++)
            {
                if (!Char.IsLetter(sInput[i]))
                {
                    // 如果不是字母，修改result变量并退出循环
                    result = false;
                    break;
                }
            }
            return result;
        }
         

        /// <summary>
        /// Skipped while BLE is connected. The event args are a JSON string holding a device path,
        /// which is lowercased and passed to GetVIDAndPIDJsonStrByBtAddr to build the payload.
        /// </summary>
        internal void StartBleScan(Evritra.VantageService.Utilities.EventHub.EventArgs.Event @event)
        {
            if (bleConnected)
            {
                LogUtil.Logger.Info("bleConnected is true,does not Start BLE Scan!");
                return;
            }
            string devicePath = SerializeUtil.Serialization<string>.FromJson(@event.EventArgs).ToLower();
            RpcClient rpcClient = new RpcClient(SysMgtModuleGuid);
            Request request = new Request { Contract = "Vantage.BleDeviceMonitor", Command = "StartBleScan", Payload = GetVIDAndPIDJsonStrByBtAddr(devicePath) };
            string response = rpcClient.MakeRequest(request.ToJson()); 
            LogUtil.Logger.Info($"Send Contract: {request.Contract}, Command: {request.Command}, Payload: {request.Payload},response:{response}");
        }

        /// <summary>
        /// Static, so RecMessage can call it without the instance; it sends a null payload.
        /// </summary>
        internal static void StartBleScan_New1()
        {
            LogUtil.Logger.Info("Enter StartBleScan_New1()...");
            RpcClient rpcClient = new RpcClient(SysMgtModuleGuid);
            Request request = new Request { Contract = "Vantage.BleDeviceMonitor", Command = "StartBleScan", Payload = null };
            string response = rpcClient.MakeRequest(request.ToJson());
            LogUtil.Logger.Info($"Send Contract: {request.Contract}, Command: {request.Command}, Payload: {request.Payload},response:{response}");
            LogUtil.Logger.Info("Exit StartBleScan_New1()...");
        }

        /// <summary>
        /// Static counterpart of StartBleScan_New1 that sends StopBleScan with a null payload.
        /// </summary>
        internal static void StopBleScan_New1()
        {
            LogUtil.Logger.Info("Enter StopBleScan_New1()...");
            RpcClient rpcClient = new RpcClient(SysMgtModuleGuid);
            Request request = new Request { Contract = "Vantage.BleDeviceMonitor", Command = "StopBleScan", Payload = null };
            string response = rpcClient.MakeRequest(request.ToJson());
            LogUtil.Logger.Info($"Send Contract: {request.Contract}, Command: {request.Command}, Payload: {request.Payload},response:{response}");
            LogUtil.Logger.Info("Exit StopBleScan_New1()...");
        }
        
        /// <summary>
        /// Reads bt_addr from the status JSON ("" when missing), lowercases it and sends
        /// StopBleScan with the payload built from it.
        /// </summary>
        private void StopBleScan(String data)
        {
            var input = JObject.Parse(data);
            string bt_addr = string.Empty;
            if (null != ((JObject)input)["bt_addr"])
            {
                bt_addr = ((JObject)input)["bt_addr"].Value<string>();
            }
            bt_addr = bt_addr.ToLower();
            RpcClient rpcClient = new RpcClient(SysMgtModuleGuid);
            Request request = new Request { Contract = "Vantage.BleDeviceMonitor", Command = "StopBleScan", Payload = GetVIDAndPIDJsonStrByBtAddr(bt_addr) };
            string response = rpcClient.MakeRequest(request.ToJson());
            LogUtil.Logger.Info($"Send Contract: {request.Contract}, Command: {request.Command}, Payload: {request.Payload},response:{response}");
        }

        /// <summary>
        /// Returns null for every address, so StartBleScan and StopBleScan send the same null
        /// payload as the _New1 variants.
        /// </summary>
        private String GetVIDAndPIDJsonStrByBtAddr(String bt_addr)
        {
            return null;
        }

        /// <summary>
        /// Resolves the plugin message to a toast id and field map from config.json. With
        /// _enableToastPopupWndOpt at 1 the toast goes through ToastPopupWndMain and is tracked by
        /// dialog id; otherwise it is queued on a thread and the out dialog id is not used.
        /// </summary>
        private void GenericToastPopup(String data)
        {
            var inputMain = JObject.Parse(data);
            string rpcCmd = ""; 

            if (null != ((JObject)inputMain)["cmd"])
            {
                rpcCmd = ((JObject)inputMain)["cmd"].Value<string>();
            }

            LogUtil.Logger.Info("GenericToastPopup: cmd = " + rpcCmd);
 
            string sID;
            Dictionary<string, string> dict1;
            if (GetToastConfig(data, _machineType, out sID, out dict1))
            {
                if (_enableToastPopupWndOpt == 1)
                {
                    if (ToastPopupWndMain(sID,dict1))
                    {
                        LogUtil.Logger.Info("GenericToastPopup: ToastPopupWndMain(sID, dict1). and will be display later!!sID = " + sID);
                    }
                    else
                    {
                        LogUtil.Logger.Info("GenericToastPopup: ToastPopupWndMain(sID, dict1) fail!sID = " + sID);
                    }
                }
                else
                { 
                    string sDialogId;
                    ToastPopupWndImplSub1(sID, dict1, out sDialogId);                
                }
            }
            else
            {
                LogUtil.Logger.Info("GenericToastPopup: GetToastConfig() fail." + "data = " + data);
            }
        }

        /// <summary>
        /// Path of config.json in the directory of the executing assembly; the same file also
        /// supplies the family lists and tuning sections. The result is "" only when no executing
        /// assembly is found.
        /// </summary>
        private string GetTwsToastPopupConfig()
        {
            string sPath = "";

            if (Assembly.GetExecutingAssembly() != null)
            {
                sPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + "config.json";
            }

            return sPath;
        }
        /// <summary>
        /// Finds the config entry whose cmd and machineType both match, requires its toastId, and
        /// builds placeholder fields from its object-valued properties that have an isSend other
        /// than "0" and a non-empty toastFiledName. For example,
        /// "left":{"isSend":"1","toastFiledName":"_battery_level_left_"} with input "left":"80"
        /// gives "%_battery_level_left_%" mapped to "80%".
        /// </summary>
        public bool GetToastConfig(string data, string machineType, out string sId, out Dictionary<string, string> dict1)
        {
            sId = "";
            dict1 = new Dictionary<string, string>();

            var sJsonFileName = GetTwsToastPopupConfig();

            var inputMain = JObject.Parse(data);

            if (inputMain == null)
            {
                return false;
            }

            string cmd = "";
            var j = ((JObject)inputMain).SelectToken("cmd");
            if (j != null)
            {
                cmd = j.Value<string>();
            }

            if (cmd == "")
            {
                return false;
            }

            // A missing file, unreadable JSON or no matching entry all return false.
            JObject inputItem = GetJObjectByFileAndCmd(sJsonFileName, cmd, machineType);
            if (inputItem == null)
            {
                return false;
            }

            j = ((JObject)inputItem).SelectToken("toastId");
            if (j != null)
            {
                sId = j.Value<string>();
            }
            else
            {
                return false;
            }

            foreach (JProperty property in inputItem.Properties())
            {
                // The type is compared by full name, so only JObject values count as field
                // descriptors; string properties such as toastId, cmd and machineType are skipped.
                String type = property.Value.GetType().ToString();

                if ("Newtonsoft.Json.Linq.JObject" != type)
                {
                    continue;
                }

                JObject sendFlagJObject = GetJObjectByFiledName(inputItem, property.Name);
                if (sendFlagJObject == null)
                {
                    continue;
                }

                string isSend = "0";
                j = sendFlagJObject.SelectToken("isSend");
                if (j != null)
                {
                    isSend = j.Value<string>();
                }

                if (isSend == "0")
                {
                    continue;
                }

                //取出字段实际要显示的字符串，写入到字典1
                j = sendFlagJObject.SelectToken("toastFiledName");

                string toastFiledName = "";
                if (j != null)
                {
                    toastFiledName = j.Value<string>();
                }

                if (toastFiledName == "")
                {
                    continue;
                }

                toastFiledName = "%" + toastFiledName + "%";
                string m_value = "";

                // A field missing from the input still gets an entry, with "" as its value.
                j = ((JObject)inputMain).SelectToken(property.Name);
                if (j != null)
                {
                    m_value = j.Value<string>();

                    string toastFiledNameTemp = toastFiledName;
                    toastFiledNameTemp = toastFiledNameTemp.ToLower();
                    // Battery placeholders get a "%" suffix, and 255 shows as "-%"; the comparison
                    // uses the lowercased name.
                    if (toastFiledNameTemp == "%_battery_level_left_%" ||
                            toastFiledNameTemp == "%_battery_level_right_%" ||
                            toastFiledNameTemp == "%_battery_level_case_%")
                    {
                        if (m_value == "255")
                        {
                            m_value = "-";
                        }
                        m_value += "%";
                    }
                }

                // Add throws ArgumentException if two descriptors share the same toastFiledName.
                dict1.Add(toastFiledName, m_value);
            }//Search TargetJObject
             
            // Returns false when toastId is present but empty.
            return sId == "" ?false:true;
        }

        /// <summary>
        /// Reads the file again on every call and returns the matching entry, or null.
        /// </summary>
        public JObject GetJObjectByFileAndCmd(string sJsonFileName, string sCmd, string machineType)
        {
            JObject json = GetJObjectByFile(sJsonFileName);
            if (json == null)
            {
                return null;
            }

            return GetJObjectByCmdAndMachineType(json, sCmd, machineType);
        }

        /// <summary>
        /// Returns null on any failure: a missing file, bad JSON, or a root that is not an object,
        /// where the cast throws and the general catch logs it.
        /// </summary>
        public JObject GetJObjectByFile(string sJsonFile)
        {
            JObject jObject = null;
            try
            {
                StreamReader sr = File.OpenText(sJsonFile);
                using (sr)
                {
                    jObject = (JObject)JToken.ReadFrom(new JsonTextReader(sr));
                    sr.Close();
                }
            }
            catch (FileNotFoundException ex)
            {
                LogUtil.Logger.Info("File not found: " + ex.Message + " ");
            }
            catch (JsonReaderException ex)
            {
                LogUtil.Logger.Info("JSON parsing error: " + ex.Message + " ");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("An unexpected error occurred: " + ex.Message + " ");
            }

            return jObject;
        }

        /// <summary>
        /// Walks the top-level object properties in file order and returns a parsed copy of the
        /// first one whose cmd and machineType equal the arguments. Empty values on either side
        /// never match, and top-level arrays and scalars are skipped.
        /// </summary>
        public JObject GetJObjectByCmdAndMachineType(JObject pcount, string cmd, string sMachineType)
        {
            JObject jobj1 = null;
            foreach (JProperty property in pcount.Properties())
            {
                string strType = property.Value.GetType().ToString();

                if ("Newtonsoft.Json.Linq.JObject" != strType)
                {
                    continue;
                }

                jobj1 = Newtonsoft.Json.Linq.JObject.Parse(property.Value.ToString());

                if (jobj1 == null)
                {
                    continue;
                }

                string sMachineType1 = "";
                string cmd1 = "";

                var j = ((JObject)jobj1).SelectToken("machineType");
                if (j != null)
                {
                    sMachineType1 = j.Value<string>();
                }

                j = ((JObject)jobj1).SelectToken("cmd");
                if (j != null)
                {
                    cmd1 = j.Value<string>();
                }


                if (cmd1 != "" && cmd != "" && sMachineType1 != "" && sMachineType != "" && sMachineType1 == sMachineType && cmd == cmd1)
                {
                    break;
                }

                // Reset so that a non-matching last candidate is not returned.
                jobj1 = null;
            }

            return jobj1;
        }
        /// <summary>
        /// Returns a parsed copy of the named property only when its value is an object; otherwise
        /// null.
        /// </summary>
        public JObject GetJObjectByFiledName(JObject pcount, string filedName)
        {
            JObject jobj1 = null;
            foreach (JProperty property in pcount.Properties())
            {
                if (property.Name != filedName)
                {
                    continue;
                }

                string strType = property.Value.GetType().ToString();

                if ("Newtonsoft.Json.Linq.JObject" != strType)
                {
                    continue;
                }

                jobj1 = Newtonsoft.Json.Linq.JObject.Parse(property.Value.ToString());
                break;
            }

            return jobj1;
        }
        
        /// <summary>
        /// Setup runs before each request or cancel; true requests keep-alive and logs the result,
        /// false cancels it.
        /// </summary>
        public void ToggleKeepAlive(bool on)
        {
            AddinEnvironment.Setup("SmartNoiseCancelledAddin");
            if (on)
            {
                bool nRet = AddinEnvironment.RequestKeepAlive();
                LogUtil.Logger.Info("Exec RequestKeepAlive(),ret is: " + nRet.ToString());
            }
            else
            {
                AddinEnvironment.CancelKeepAlive();
                LogUtil.Logger.Info("After exec CancelKeepAlive ");
            }
        }

        /// <summary>
        /// 获取Notification 的 argument里面的参数和值
        /// </summary>
        /// <param name="Input"> Notification 的 argument</param>
        /// <param name="dict1">输出结果为Dictionary字典</param>
        /// <returns></returns>
        public bool GetNotificationArgumentsDictionary(string Input, out Dictionary<string, string> dict1)
        {
            // Splits "a=1&buttonClicked=Connect" into a to 1 and buttonClicked to Connect. Pieces
            // without "=" are skipped, and "k=v=w" keeps only "v". A repeated key throws
            // ArgumentException from Add, and a null Input throws. The method always returns true.
            dict1 = new Dictionary<string, string>();
            string pattern1 = "&";
            string pattern2 = "=";
            //开始根据第一个分隔符，分隔出  "A=A1","F=F1"...
            foreach (string name1 in new List<string>(Input.Split(new string[] { pattern1 }, StringSplitOptions.None)))
            {
                //根据第二个分隔符，分隔出"A":"A1"
                string[] name2 = name1.Split(new string[] { pattern2 }, StringSplitOptions.None);
                if (name2.Length >= 2)
                {
                    dict1.Add(name2[0], name2[1]);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns "" when there is no buttonClicked pair.
        /// </summary>
        public string GetbuttonClickedValue(string Input1)
        {
            string buttonClickedValue = "";
            Dictionary<string, string> dict1;
            GetNotificationArgumentsDictionary(Input1, out dict1);
            string buttonClicked = "buttonClicked";
            if (dict1.ContainsKey(buttonClicked))
            {
                buttonClickedValue = dict1[buttonClicked];
            }
            return buttonClickedValue;
        }

        //sID: "CD77A892-8BDE-41FD-AB20-4220C3550536", "92C804A9-6667-4272-B09B-3AC6206F6848"
        public ToastPopupWndType GetToastPopupWndType(string toastId)
        {
            // Exact, case-sensitive match against the four id constants; any other id gives
            // UnknowPopup.
            ToastPopupWndType nType = ToastPopupWndType.UnknowPopup;

            if (toastId == _firstConnectPopupToastId_SMB || toastId == _firstConnectPopupToastId_CONSUMER)
            {
                nType = ToastPopupWndType.FirstPopup;
            }
            else if (toastId == _connectedPopupToastId_SMB || toastId == _connectedPopupToastId_CONSUMER)
            {
                nType = ToastPopupWndType.ConnectedPopup;
            }

            return nType;
        }

        /// <summary>
        /// Only the two known popup types are shown; an unknown id returns false without any RPC.
        /// </summary>
        private bool ToastPopupWndMain(string sID, Dictionary<string, string> dict1)
        {
            bool retValue = false;
            ToastPopupWndType nType = GetToastPopupWndType(sID);

            if (nType == ToastPopupWndType.FirstPopup)
            {
                retValue = FirstConnectPopupWndHanle(sID, dict1);
            }
            else if (nType == ToastPopupWndType.ConnectedPopup)
            {
                retValue = NormalConnectedPopupWndHanle(sID, dict1);
            }

            return retValue;
        }

        /// <summary>
        /// Keeps at most one first-connect toast: the dialog id of an earlier one is dismissed and
        /// cleared before the new toast is triggered and its id stored. Returns true only when a
        /// non-empty dialog id was stored, so a trigger that succeeds without an id counts as
        /// false.
        /// </summary>
        private bool FirstConnectPopupWndHanle(string sID, Dictionary<string, string> dict1)
        {
            bool bRet = false;
            string sPrevDlgId = GetToastDlgIdFromReg(@"FirstToastPopupDlgId");
            if (sPrevDlgId != "")
            {
                if (DismissToastPopupWndByDlgId(sPrevDlgId))
                {
                    LogUtil.Logger.Info("[FirstConnectPopupWndHanle] DismissToastPopupWndByDlgId() success!sPrevDlgId is: " + sPrevDlgId + "!");
                }
                else
                {
                    LogUtil.Logger.Info("[FirstConnectPopupWndHanle] DismissToastPopupWndByDlgId() fail!sPrevDlgId is: " + sPrevDlgId + "!");
                }

                if (SaveDlgId2Reg(@"FirstToastPopupDlgId", ""))
                {
                    LogUtil.Logger.Info("[FirstConnectPopupWndHanle] 1:SaveDlgId2Reg() success!");
                }
                else
                {
                    LogUtil.Logger.Info("[FirstConnectPopupWndHanle] 1:SaveDlgId2Reg() fail!");
                }
            }

            string sDlgId = "";
            if (ToastPopupWndImplMain(sID, dict1, out sDlgId))
            {
                LogUtil.Logger.Info("[FirstConnectPopupWndHanle] ToastPopupWndImplMain() success!");

                if (sDlgId != "")
                {
                    bRet = SaveDlgId2Reg(@"FirstToastPopupDlgId", sDlgId);

                    if (bRet)
                    {
                        LogUtil.Logger.Info("[FirstConnectPopupWndHanle] 2:SaveDlgId2Reg() success!");
                    }
                    else
                    {
                        LogUtil.Logger.Info("[FirstConnectPopupWndHanle] 2:SaveDlgId2Reg() fail!");
                    }
                }
            }
            else
            {
                LogUtil.Logger.Info("[FirstConnectPopupWndHanle] ToastPopupWndImplMain() fail!");
            }

            return bRet;
        }

        /// <summary>
        /// Shows the connected toast only within _BT2BleConnectedMaxAllowSeconds of the recorded BT
        /// connect start, and not after a "not today" choice on the same day. With limits of 30 and
        /// 5 and a start at 100: now 112 gives Td 12 and an 18 s display; now 128 gives Td 28 and
        /// Ty 2, raised to 5; now 131 gives Td 31 and no toast.
        /// </summary>
        private bool NormalConnectedPopupWndHanle(string sID, Dictionary<string, string> dict1)
        {
            bool bRet = false;
            long nTcurrent = GetCurrentTimeStamp();
            long nTreg = GetBTConnectStartTimeFromReg();
            long nTd = nTcurrent - nTreg;
            LogUtil.Logger.Info($"[NormalConnectedPopupWndHanle] Tcurrent is:{nTcurrent}，Treg is:{nTreg},Td is:{nTd} !");

            if (nTd > _BT2BleConnectedMaxAllowSeconds)
            {
                LogUtil.Logger.Info($"[NormalConnectedPopupWndHanle] Td({nTd}) > _BT2BleConnectedMaxAllowSeconds({_BT2BleConnectedMaxAllowSeconds}),don't popup windows!");
                return bRet;
            }

            long nTy = _BT2BleConnectedMaxAllowSeconds - nTd;
            LogUtil.Logger.Info($"[NormalConnectedPopupWndHanle] 1:Ty is:{nTy}!");
            if (nTy < _NormalConnectedMinDisplaySeconds)
            {
                nTy = _NormalConnectedMinDisplaySeconds;
            } 
            LogUtil.Logger.Info($"[NormalConnectedPopupWndHanle] 2:Ty is:{nTy}!");

            if (NotDisplayPopupWndDueToHideForToday())
            {
                LogUtil.Logger.Info($"[NormalConnectedPopupWndHanle] NotDisplayPopupWndDueToHideForToday return true!");
                return bRet;
            }

            string sDlgId = "";
            if (ToastPopupWndImplMain(sID, dict1, out sDlgId))
            {
                LogUtil.Logger.Info("[NormalConnectedPopupWndHanle] ToastPopupWndImplMain() success!");

                if (sDlgId != "")
                {
                    bRet = SaveDlgId2Reg(@"NormalToastPopupDlgId", sDlgId);

                    if (bRet)
                    {
                        LogUtil.Logger.Info("[NormalConnectedPopupWndHanle] 2:SaveDlgId2Reg() success!");

                        StartConnectedToastPopupWndDisplayTimer(nTy);
                        // Zeroing the start time makes Td equal the current epoch seconds on the
                        // next try, far above the limit, so each recorded connect start yields at
                        // most one connected toast.
                        ResetBTConnectStartTimeToReg();
                    }
                    else
                    {
                        LogUtil.Logger.Info("[NormalConnectedPopupWndHanle] 2:SaveDlgId2Reg() fail!");
                    }
                }
            }
            else
            {
                LogUtil.Logger.Info("[NormalConnectedPopupWndHanle] ToastPopupWndImplMain() fail!");
            }

            return bRet;
        }

        /// <summary>
        /// The one-shot timer is created once, and later calls only change its Interval. Setting
        /// Enabled to true starts it, and since AutoReset is false it fires once per start. Seconds
        /// are converted to ms, so 18 gives 18,000.
        /// </summary>
        private void StartConnectedToastPopupWndDisplayTimer(long seconds)
        {
            LogUtil.Logger.Info($"[StartConnectedToastPopupWndDisplayTimer] Enter:seconds is:{seconds} s!");
             
            if (_connectedToastWndDisplayTimer == null)
            {
                // 创建定时器对象
                _connectedToastWndDisplayTimer = new System.Timers.Timer(seconds * 1000);

                // 设置定时器事件
                _connectedToastWndDisplayTimer.Elapsed += OnConnectedPopupWndDisplayTimedEvent;

                // 设置定时器只运行一次
                _connectedToastWndDisplayTimer.AutoReset = false;
            }
            else
            {
                _connectedToastWndDisplayTimer.Interval = seconds * 1000;
            }

            LogUtil.Logger.Info($"[StartConnectedToastPopupWndDisplayTimer] Start timer,_connectedToastWndDisplayTimer.Interval is:{_connectedToastWndDisplayTimer.Interval} ms!");
            _connectedToastWndDisplayTimer.Enabled = true;
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread pool thread, not on the thread that
        /// started the timer.
        /// </summary>
        private void OnConnectedPopupWndDisplayTimedEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            // 定时器事件处理逻辑
            LogUtil.Logger.Info("[OnConnectedPopupWndDisplayTimedEvent] Time out event triggered!");

            DismissConnectedToastPopupWndInTimeout();
        }
        /// <summary>
        /// The stored id is cleared even when the dismiss fails, so later lookups see no toast.
        /// </summary>
        private void DismissConnectedToastPopupWndInTimeout()
        {
            string sDlgId = GetToastDlgIdFromReg(@"NormalToastPopupDlgId");
            if (sDlgId != "")
            { 
                if (DismissToastPopupWndByDlgId(sDlgId))
                {
                    LogUtil.Logger.Info("[DismissToastPopupWndInTimeout] DismissToastPopupWndByDlgId() success!DlgId is: " + sDlgId + "!");
                }
                else
                {
                    LogUtil.Logger.Info("[DismissToastPopupWndInTimeout] DismissToastPopupWndByDlgId() fail!DlgId is: " + sDlgId + "!");
                }

                if (SaveDlgId2Reg(@"NormalToastPopupDlgId", ""))
                {
                    LogUtil.Logger.Info("[DismissToastPopupWndInTimeout] SaveDlgId2Reg() success!");
                }
                else
                {
                    LogUtil.Logger.Info("[DismissToastPopupWndInTimeout] SaveDlgId2Reg() fail!");
                }
            }
            else
            {
                LogUtil.Logger.Info($"[DismissToastPopupWndInTimeout] sDlgId is empty!Maybe is caused by bt disconnect!");
            }
        }

        /// <summary>
        /// Unlike the timeout path, the stored id is cleared only when the dismiss succeeds; if the
        /// timer fires afterwards, it finds no id and only logs.
        /// </summary>
        private void DismissConnectedToastPopupWndInBtDisconnected()
        {
            string sDlgId = GetToastDlgIdFromReg(@"NormalToastPopupDlgId");
            if (sDlgId != "")
            {
                if (DismissToastPopupWndByDlgId(sDlgId))
                {
                    LogUtil.Logger.Info("[DismissConnectedToastPopupWndInBtDisconnected] DismissToastPopupWndByDlgId() success!DlgId is: " + sDlgId + "!");
                    if (SaveDlgId2Reg(@"NormalToastPopupDlgId", ""))
                    {
                        LogUtil.Logger.Info("[DismissConnectedToastPopupWndInBtDisconnected] SaveDlgId2Reg() success!");
                    }
                    else
                    {
                        LogUtil.Logger.Info("[DismissConnectedToastPopupWndInBtDisconnected] SaveDlgId2Reg() fail!");
                    }
                }
                else
                {                
                    LogUtil.Logger.Info("[DismissConnectedToastPopupWndInBtDisconnected] DismissToastPopupWndByDlgId() fail!DlgId is: " + sDlgId + "!");
                }

            }
            else
            {
                LogUtil.Logger.Info($"[DismissConnectedToastPopupWndInBtDisconnected] sDlgId is empty!Maybe is not popup window!");
            }
        }

        /// <summary>
        /// Reads the start time in Unix seconds; 0 when it is missing or unreadable, which puts the
        /// next connected toast outside the window.
        /// </summary>
        private long GetBTConnectStartTimeFromReg()
        {
            long nValue = 0;
            const string keyPath = _keyEarphoneTWS;
            const string valueName = @"ToastPopupStartTime";
            if (!GetRegValue(Registry.CurrentUser, keyPath, valueName, out nValue))
            {
                LogUtil.Logger.Info($"[GetBTConnectStartTimeFromReg] GetRegValue() fail!KeyPath is: " + keyPath + ",valueName is: " + valueName + " ");
            }

            return nValue;
        }

        /// <summary>
        /// Stores the current Unix seconds as a QWORD, and the same value again under
        /// ToastPopupStartTimeCopy.
        /// </summary>
        private void SetBTConnectStartTimeToReg()
        {
            const string keyPath = _keyEarphoneTWS;
            const string valueName = @"ToastPopupStartTime";
            long nTcurrent = GetCurrentTimeStamp();

            EnsureRegistryKeyExists(keyPath);
            if (!SetRegValue(Registry.CurrentUser, keyPath, valueName, nTcurrent))
            {
                LogUtil.Logger.Info("[SetBTConnectStartTimeToReg] SetRegValue() fail!KeyPath is: " + keyPath + ",valueName is: " + valueName + " ");
            }
            else
            {
                LogUtil.Logger.Info($"[SetBTConnectStartTimeToReg] SetRegValue() successful!KeyPath is: " + keyPath + ",valueName is: " + valueName + $" ,Tcurrent is:{nTcurrent}!");
            }

            //保留备份
            const string valueName2 = @"ToastPopupStartTimeCopy";
            SetRegValue(Registry.CurrentUser, keyPath, valueName2, nTcurrent);
        }

        /// <summary>
        /// Writes 0, which closes the window until a new connect start is recorded.
        /// </summary>
        private void ResetBTConnectStartTimeToReg()
        {
            const string keyPath = _keyEarphoneTWS;
            const string valueName = @"ToastPopupStartTime";
            long nTcurrent = 0;

            EnsureRegistryKeyExists(keyPath);
            if (!SetRegValue(Registry.CurrentUser, keyPath, valueName, nTcurrent))
            {
                LogUtil.Logger.Info("SetRegValue() fail!KeyPath is: " + keyPath + ",valueName is: " + valueName + " ");
            }
            else
            {
                LogUtil.Logger.Info($"SetRegValue() successful!KeyPath is: " + keyPath + ",valueName is: " + valueName + $" ,Tcurrent is:{nTcurrent}!");
            }
        }

        /// <summary>
        /// Returns "" when the value or the key is missing.
        /// </summary>
        private string GetToastDlgIdFromReg(string valueName)
        {
            const string keyPath = _keyEarphoneTWS;
            string sDlgId = "";
            if (!GetRegValue(Registry.CurrentUser, keyPath, valueName, out sDlgId))
            {
                LogUtil.Logger.Info($"[GetToastDlgIdFromReg] GetRegValue() fail!KeyPath is: " + keyPath + ",valueName is: " + valueName + " ");
            }

            return sDlgId;
        }

        /// <summary>
        /// Sends the Dismiss-Message RPC; returns true only for result "Success", and the dialog id
        /// in the reply is ignored.
        /// </summary>
        private bool DismissToastPopupWndByDlgId(string sId)
        {
            RpcClient rpcClient = new RpcClient(SysMgtModuleGuid);

            Request request = new Request { Contract = "SystemManagement.Messaging", Command = "Dismiss-Message", Payload = GenerateDismissMessagePayload(sId) };
            LogUtil.Logger.Info("[DismissToastPopupWndByDlgId] before exec rpcClient.MakeRequest(" + request.ToJson() + ")");
            string response = rpcClient.MakeRequest(request.ToJson());

            LogUtil.Logger.Info("[DismissToastPopupWndByDlgId] After Send Contract: " + request.Contract + ", Command: " + request.Command + ", Payload: " + request.Payload + ",response:" + response);

            string sDlgId = "";
            return ParseContractReturnJsonStr(response, out sDlgId);
        }

        /// <summary>
        /// The payload has the form {"toastDialogId": id}.
        /// </summary>
        private string GenerateDismissMessagePayload(string sDlgId)
        {
            return new JObject()
            { {"toastDialogId", sDlgId}
            }.ToString();
        }

        private bool ToastPopupWndImplMain(string sID, Dictionary<string, string> dict1, out string sDialogId)
        {
            sDialogId = "";
            return ToastPopupWndImplSub2(sID, dict1, out sDialogId);
        }

        /// <summary>
        /// Returns true at once with sDialogId left as "", so a toast sent this way cannot be
        /// dismissed later by id.
        /// </summary>
        private bool ToastPopupWndImplSub1(string sID, Dictionary<string, string> dict1, out string sDialogId)
        {
            sDialogId = "";
            ToastPopupWndByQueueMessage obj1 = new ToastPopupWndByQueueMessage();
            if (obj1 != null)
            {
                obj1.m_ToastID = sID;
                obj1.m_toastDict = dict1;

                LogUtil.Logger.Info("Before exec obj1.StartThread()...");
                obj1.StartThread();
                LogUtil.Logger.Info("After exec obj1.StartThread()...");
            }

            return true;
        }

        /// <summary>
        /// Sends Trigger-Message; on success sDialogId carries the toastDialogId from the reply,
        /// which may still be "".
        /// </summary>
        private bool ToastPopupWndImplSub2(string sID, Dictionary<string, string> dict1, out string sDialogId)
        {
            sDialogId = "";

            RpcClient rpcClient = new RpcClient(SysMgtModuleGuid);

            Request request = new Request { Contract = "SystemManagement.Messaging", Command = "Trigger-Message", Payload = GenerateTriggerMessagePayload(sID, dict1) };
            LogUtil.Logger.Info("before exec rpcClient.MakeRequest(" + request.ToJson() + ")");
            string response = rpcClient.MakeRequest(request.ToJson());

            LogUtil.Logger.Info("After Send Contract: " + request.Contract + ", Command: " + request.Command + ", Payload: " + request.Payload + ",response:" + response);

            return ParseContractReturnJsonStr(response, out sDialogId);
        }


        //response:{"cmd":"OnMessage","errorcode":0,"payload":"{\"result\":\"Success\",\"toastDialogId\":\"cc78eec7-fca1-4ad7-aacc-e400f12b8eca\"}","requestid":"0"}
        //response:{"cmd":"OnMessage","errorcode":0,"payload":"{\"result\":\"Failure\",\"message\":\"Queue size is exceeding the limit of 10\",\"toastDialogId\":\"\"}","requestid":"0"}
        private bool ParseContractReturnJsonStr(string response, out string dlgId)
        {
            // The payload field is itself a JSON string, so it is parsed a second time. Returns
            // true only when result is exactly "Success"; any parse error is logged and gives
            // false with an empty id.
            dlgId = "";
            bool retValue = false;
            try
            {
                JObject responseObj = JObject.Parse(response);
                if (responseObj != null && responseObj["payload"] != null)
                {
                    JObject payloadObj = JObject.Parse(responseObj["payload"].ToString());
                    if (payloadObj != null)
                    {
                        var j = payloadObj.SelectToken("result");
                        if (j != null && j.Value<string>() == @"Success")
                        {
                            retValue = true;

                            var dlgIdTocken = payloadObj.SelectToken("toastDialogId");
                            if (dlgIdTocken != null)
                            {
                                dlgId = dlgIdTocken.Value<string>();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("An error occurred while parsing JSON:(" + ex.Message + ")");
            }

            return retValue;
        }

        /// <summary>
        /// Callers pass the toast id as sDlgId. Id "X" with one field gives
        /// {"id":"X","associatedApp":...,"resources":[{"key":"%_battery_level_left_%","value":"80%"}],"canPopupAtSameTime":true}.
        /// The associated app follows _machineType.
        /// </summary>
        private string GenerateTriggerMessagePayload(string sDlgId, Dictionary<string, string> dict1)
        {
            JArray resourcesArray = new JArray();
            foreach (var kvp in dict1)
            {
                JObject resourcesObj2 = new JObject()
                        {
                        {"key", kvp.Key},
                        {"value", kvp.Value}
                };

                resourcesArray.Add(resourcesObj2);
            }

            string sAssociatedApp = _associatedAppForConsumer;
            if (this._machineType == "SMB")
            {
                sAssociatedApp = _associatedAppForSMB;
            }

            return new JObject()
         { {"id", sDlgId},
           {"associatedApp", sAssociatedApp},
           {"resources", resourcesArray},
           {"canPopupAtSameTime", true }
         }.ToString();
        }


        /// <summary>
        /// Creates the key if needed, then stores the id as a string value; returns false when the
        /// write fails.
        /// </summary>
        private bool SaveDlgId2Reg(string sValueName, string sDlgId)
        {
            const string keyPath = _keyEarphoneTWS;

            EnsureRegistryKeyExists(keyPath);
            return SetRegValue(Registry.CurrentUser, keyPath, sValueName, sDlgId);
        }


        #region registry set get operation
        /// <summary>
        /// Opens the key for writing and returns false if it is missing, which is why callers run
        /// EnsureRegistryKeyExists first. Exceptions are logged and also give false.
        /// </summary>
        private static bool SetRegValue(RegistryKey rootkey, string KeyPath, string valueName, string value1)
        {
            bool bRet = false;
            string keyPath = KeyPath;
            string valueName1 = valueName;
            string value11 = value1;
            try
            {
                using (RegistryKey key = rootkey.OpenSubKey(keyPath, true))
                {
                    if (key != null)
                    {
                        key.SetValue(valueName1, value11, RegistryValueKind.String); //修改值
                        bRet = true;
                    }
                    else
                    {
                        LogUtil.Logger.Info("The registry key cannot be found。registryKeyPath: " + keyPath + ", valueName1: " + valueName1 + "！");
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info(@"exception occurred: " + ex.Message);
            }
            return bRet;
        }

        /// <summary>
        /// QWORD variant, used for the Unix timestamps.
        /// </summary>
        private static bool SetRegValue(RegistryKey rootkey, string KeyPath, string valueName, long nvalue1)
        {
            bool bRet = false;
            string keyPath = KeyPath;
            string valueName1 = valueName;
            try
            {
                using (RegistryKey key = rootkey.OpenSubKey(keyPath, true))
                {
                    if (key != null)
                    {
                        key.SetValue(valueName1, nvalue1, RegistryValueKind.QWord); //修改值
                        bRet = true;
                    }
                    else
                    {
                        LogUtil.Logger.Info("The registry key cannot be found。registryKeyPath: " + keyPath + ", valueName1: " + valueName1 + "！");
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info(@"exception occurred: " + ex.Message);
            }
            return bRet;
        }

        /// <summary>
        /// DWORD variant, used for the int flags.
        /// </summary>
        private static bool SetRegValue(RegistryKey rootkey, string KeyPath, string valueName, int nvalue1)
        {
            bool bRet = false;
            string keyPath = KeyPath;
            string valueName1 = valueName;
            try
            {
                using (RegistryKey key = rootkey.OpenSubKey(keyPath, true))
                {
                    if (key != null)
                    {
                        key.SetValue(valueName1, nvalue1, RegistryValueKind.DWord); //修改值
                        bRet = true;
                    }
                    else
                    {
                        LogUtil.Logger.Info("The registry key cannot be found。registryKeyPath: " + keyPath + ", valueName1: " + valueName1 + "！");
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info(@"exception occurred: " + ex.Message);
            }
            return bRet;
        }

        /// <summary>
        /// Returns true whenever the key opens, even if the value is absent, in which case value1
        /// is "". It returns false only for a missing key or an exception, and any value type is
        /// converted with ToString.
        /// </summary>
        private static bool GetRegValue(RegistryKey rootkey, string KeyPath, string valueName, out string value1)
        {
            value1 = "";

            bool bRet = false;
            string keyPath1 = KeyPath;
            string valueName1 = valueName;
            try
            {
                using (var key1 = rootkey.OpenSubKey(keyPath1))
                {
                    if (key1 != null)
                    {
                        object objResult = key1.GetValue(valueName1);

                        if (objResult != null)
                        {
                            value1 = objResult.ToString();
                        }
                        else
                        {
                            LogUtil.Logger.Info("Cannot find the registry key value。1:registryKeyPath: " + keyPath1 + ", valueName1: " + valueName1 + "！"); ;
                        }

                        bRet = true;
                    }
                    else
                    {
                        LogUtil.Logger.Info("Cannot find the registry key value。2:registryKeyPath: " + keyPath1 + ", valueName1: " + valueName1 + "！");
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info(@"exception occurred: " + ex.Message);
            }
            return bRet;
        }

        /// <summary>
        /// Stricter than the string form: true only when the value exists and long.Parse accepts
        /// its text. A parse failure is caught and returns false with value1 at 0.
        /// </summary>
        private static bool GetRegValue(RegistryKey rootkey, string KeyPath, string valueName, out long value1)
        {
            value1 = 0;

            bool bRet = false;
            string keyPath1 = KeyPath;
            string valueName1 = valueName;
            try
            {
                using (var key1 = rootkey.OpenSubKey(keyPath1))
                {
                    if (key1 != null)
                    {
                        object objResult = key1.GetValue(valueName1);

                        if (objResult != null)
                        {
                            value1 = long.Parse(objResult.ToString());
                            bRet = true;
                        }
                        else
                        {
                            LogUtil.Logger.Info("Cannot find the registry key value。1:registryKeyPath: " + keyPath1 + ", valueName1: " + valueName1 + "！"); ;
                        }
 
                    }
                    else
                    {
                        LogUtil.Logger.Info("Cannot find the registry key value。2:registryKeyPath: " + keyPath1 + ", valueName1: " + valueName1 + "！");
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info(@"exception occurred: " + ex.Message);
            }
            return bRet;
        }

        /// <summary>
        /// Whole seconds since the Unix epoch; every stored timestamp here uses this unit.
        /// </summary>
        private static long GetCurrentTimeStamp()
        {
            long nTcurrent = DateTimeOffset.Now.ToUnixTimeSeconds();
            return nTcurrent;
        }

        #endregion

        #region 获取 ToastPopup相关的配置参数
        /// <summary>
        /// Resets the defaults first, so a missing file or section leaves 1, 5, 30 and 0. Each
        /// field present in the consumer or SMB section chosen by _machineType then overrides its
        /// default.
        /// </summary>
        private void InitToastPopupWndOptParam()
        {
            _enableToastPopupWndOpt = 1;
            _NormalConnectedMinDisplaySeconds = 5;
            _BT2BleConnectedMaxAllowSeconds = 30;
            _popupAfterBleReconnect = 0;

            string sJsonFileName = GetTwsToastPopupConfig();
            JObject objMain = GetJObjectByFile(sJsonFileName);

            if (objMain == null)
            {
                return;
            }

            string sJsonItem = "toastPopupWndOptimizeParamConsumer";
            if (this._machineType == "SMB")
            {
                sJsonItem = "toastPopupWndOptimizeParamSMB";
            }

            var j = ((JObject)objMain).SelectToken(sJsonItem);

            if (j != null)
            {
                var j1 = j.SelectToken("enableOpt");
                var j2 = j.SelectToken("connectedMaxAllowSeconds");
                var j3 = j.SelectToken("connectedMinDisplaySeconds");
                var j4 = j.SelectToken("popupAfterBleReconnect");

                if (j1 != null)
                {
                    _enableToastPopupWndOpt = j1.Value<int>();
                }

                if (j2 != null)
                {
                    _BT2BleConnectedMaxAllowSeconds = j2.Value<long>();
                }

                if (j3 != null)
                {
                    _NormalConnectedMinDisplaySeconds = j3.Value<long>();
                }

                if (j4 != null)
                {
                    _popupAfterBleReconnect = j4.Value<int>();
                }
            }
        }
        #endregion

        /// <summary>
        /// Adds to the sets without clearing them. A key that is present but not an array makes the
        /// JArray cast throw InvalidCastException, which is not caught here.
        /// </summary>
        private void InitIncludeFamilySet()
        {
            LogUtil.Logger.Info("Enter InitIncludeFamilySet()...");
            string sJsonFileName = GetTwsToastPopupConfig();
            JObject objMain = GetJObjectByFile(sJsonFileName);

            if (objMain == null)
            {
                LogUtil.Logger.Info("objMain is null.");
                return;
            }

            JArray includeFamilyConsumerArray = (JArray)objMain["includeFamilyConsumer"];
            if (includeFamilyConsumerArray != null)
            {
                foreach (JToken item in includeFamilyConsumerArray)
                {
                    _includeFamily.Add(item.ToString());
                }
            }
            else
            {
                LogUtil.Logger.Info("includeFamilyConsumerArray is null!");
            }

            JArray includeFamilySMBArray = (JArray)objMain["includeFamilySMB"];
            if (includeFamilySMBArray != null)
            {
                foreach (JToken item in includeFamilySMBArray)
                {
                    _includeFamilySMB.Add(item.ToString());
                }
            }
            else
            {
                LogUtil.Logger.Info("includeFamilySMBArray is null!");
            }

            LogUtil.Logger.Info("_includeFamily is:");
            foreach (string item in _includeFamily)
            {
                LogUtil.Logger.Info("item_consumer: " + item);
            }

            LogUtil.Logger.Info("_includeFamilySMB is:");
            foreach (string item in _includeFamilySMB)
            {
                LogUtil.Logger.Info("item_SMB: " + item);
            }

            JArray supportSmartConnectArray = (JArray)objMain["supportSmartConnect"];
            if (supportSmartConnectArray != null)
            {
                foreach (JToken item in supportSmartConnectArray)
                {
                    _supportSmartConnect.Add(item.ToString());
                }
            }
            else
            {
                LogUtil.Logger.Info("supportSmartConnect is null!");
            }

            LogUtil.Logger.Info("_supportSmartConnect is:");
            foreach (string item in _supportSmartConnect)
            {
                LogUtil.Logger.Info("item_supportSmartConnect: " + item);
            }
        }

        /// <summary>
        /// When the reported dialog id equals the stored first-connect id, the stored id is
        /// cleared, so the next first-connect toast skips dismissing it.
        /// </summary>
        internal void MsgDisplayResultNotificationEventHandle(Evritra.VantageService.Utilities.EventHub.EventArgs.Event @event)
        {
            LogUtil.Logger.Info("Enter MsgDisplayResultNotificationEventHandle()...");
            if (!_isInWhiteList || !_isAbility)
            {
                LogUtil.Logger.Info("Error _isInWhiteList == false || _isAbility == false!!!");
                return;
            }

            JObject eventObject = JObject.Parse(@event.EventArgs);
            if (eventObject != null)
            {
                string toastDialogId = "";
                if (eventObject.SelectToken("toastDialogId") != null)
                {
                    toastDialogId = eventObject.SelectToken("toastDialogId").Value<string>();
                }

                string sPrevDlgId = GetToastDlgIdFromReg(@"FirstToastPopupDlgId");
                if (sPrevDlgId != "" && sPrevDlgId == toastDialogId)
                {
                    if (SaveDlgId2Reg(@"FirstToastPopupDlgId", ""))
                    {
                        LogUtil.Logger.Info("SaveDlgId2Reg() success!");
                    }
                    else
                    {
                        LogUtil.Logger.Info("SaveDlgId2Reg() fail!");
                    }
                }
            }
            else
            {
                LogUtil.Logger.Info("eventOjbect = JObject.Parse(@event.EventArgs) fail!");
            }

            LogUtil.Logger.Info("Exit MsgDisplayResultNotificationEventHandle()...");
        }

        /// <summary>
        /// Returns 0 when the value is missing or unreadable.
        /// </summary>
        private long GetPrevUpdResultFromReg()
        {
            long nValue = 0;
            const string keyPath = _keyEarphoneTWS;
            const string valueName = @"prevUpdResult";
            if (!GetRegValue(Registry.CurrentUser, keyPath, valueName, out nValue))
            {
                LogUtil.Logger.Info("GetRegValue(prevUpdResult) fail!KeyPath is: " + keyPath + ",valueName is: " + valueName + " ");
            }

            return nValue;
        }

        /// <summary>
        /// Both gates failing gives 5, only the whitelist failing gives 4 and only the ability
        /// failing gives 3. Both passing gives 0, but GetStatus calls this only when one of them
        /// failed.
        /// </summary>
        private long GetNotAllowUpdReson1()
        {
            long reason = 0;
            if (!_isInWhiteList && !_isAbility)
            {
                reason = 5;
            }
            else if (!_isInWhiteList)
            {
                reason = 4;
            }
            else if (!_isAbility)
            {
                reason = 3;
            }
            return reason;
        }

        /// <summary>
        /// Returns "" when the reply lacks fw_version; ConnectStatusChangeHandle treats "v0.0.0" as
        /// not connected.
        /// </summary>
        private string GetTWSFwVersion()
        {
            string fwVersion = "";
            var twsFw = JObject.Parse(EarphoneTwsWrap.Instance.SyncSendMsg("get_tws_fw", ""));
            if (twsFw.SelectToken("fw_version") != null)
            {
                fwVersion = twsFw.SelectToken("fw_version").Value<string>();
            }
            return fwVersion;
        }

        /// <summary>
        /// Uses the same reset-then-override pattern as InitToastPopupWndOptParam, with the
        /// firmware section; UseQaEnvironment is switched on only for values above 0.
        /// </summary>
        private void InitTwsFirmwareUpdParam()
        {
            _twsFwUpdRemoveFromShelf = 0;
            _UseQaEnvironment = false;
            _GetUDSServerFWVersionMaxTime = 6;
            _FwDownloadMaxTime = 240;
            _FwInstallMaxTime = 120;
            _FwDownloadUpdPercentInterval = 1000;
            _FwUpgradeUpdPercentInterval = 1000;

            string sJsonFileName = GetTwsToastPopupConfig();
            JObject objMain = GetJObjectByFile(sJsonFileName);

            if (objMain == null)
            {
                return;
            }

            string sJsonItem = "twsFirmwareUpdParamConsumer";
            if (this._machineType == "SMB")
            {
                sJsonItem = "twsFirmwareUpdParamSMB";
            }

            var j = objMain.SelectToken(sJsonItem);
            if (j != null)
            {
                var j1 = j.SelectToken("removeFromShelf");
                if (j1 != null)
                {
                    _twsFwUpdRemoveFromShelf = j1.Value<int>();
                }

                var j2 = j.SelectToken("UseQaEnvironment");
                if (j2 != null && j2.Value<int>() > 0)
                {
                    _UseQaEnvironment = true;
                }

                var j3 = j.SelectToken("GetUDSServerFWVersionMaxTime");
                if (j3 != null)
                {
                    _GetUDSServerFWVersionMaxTime = j3.Value<int>();
                }

                j3 = j.SelectToken("FwDownloadMaxTime");
                if (j3 != null)
                {
                    _FwDownloadMaxTime = j3.Value<int>();
                }

                j3 = j.SelectToken("FwInstallMaxTime");
                if (j3 != null)
                {
                    _FwInstallMaxTime = j3.Value<int>();
                }

                j3 = j.SelectToken("FwDownloadUpdPercentInterval");
                if (j3 != null)
                {
                    _FwDownloadUpdPercentInterval = j3.Value<int>();
                }

                j3 = j.SelectToken("FwUpgradeUpdPercentInterval");
                if (j3 != null)
                {
                    _FwUpgradeUpdPercentInterval = j3.Value<int>();
                }
            }
        }

        /// <summary>
        /// Checks tap-to-pair ability (blacklist first, then the plugin) and writes "1" or "0"; the
        /// constructor calls it last.
        /// </summary>
        public void InitSmartShareRegistry()
        {
            bool b1 = GetTapToPairAbility();

            EnsureRegistryKeyExists(_keySmartShare);

            string strValue = (b1) ? "1" : "0"; 
            SetRegValue(Registry.CurrentUser, _keySmartShare, "SmartShare", strValue);
        }

        /// <summary>
        /// Works on Registry.CurrentUser only; creates the full path when the key cannot be opened,
        /// and logs errors instead of throwing.
        /// </summary>
        private void EnsureRegistryKeyExists(string registryPath)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(registryPath))
                {
                    if (key == null)
                    {
                        using (var pKey = Registry.CurrentUser.CreateSubKey(registryPath))
                        {
                            LogUtil.Logger.Info("CreateSubKey(" + registryPath + ") success!");
                        }
                    }
                    else
                    {
                        LogUtil.Logger.Info("Registry Item (" + registryPath + ") existed!");
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Operate registry err(" + ex.Message + ") ");
            }
        }
       
        /// <summary>
        /// Works on any root with a read-only open; returns false both for a missing key and for an
        /// exception.
        /// </summary>
        private  bool IsRegistryKeyExist(RegistryKey root, string registrySubPath)
        {
            bool nRet = false;
            try
            {
                using (var key = root.OpenSubKey(registrySubPath))
                {
                    if (key != null)
                    {
                        nRet = true;
                        LogUtil.Logger.Info("Registry Item (" + registrySubPath + ") existed!");
                    }
                    else
                    {
                        LogUtil.Logger.Info("Registry Item (" + registrySubPath + ") is not existed!");
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Operate registry (" + registrySubPath + ") err(" + ex.Message + ") ");
            }
            return nRet;
        }

        /// <summary>
        /// Queries the plugin again and stores the result, which changes the gates for later
        /// handlers; the whitelist part is not checked again.
        /// </summary>
        public bool GetEarphoneTWSAbility()
        {
            _isAbility = IsAbility();
            //另外再加IsInWhiteList的判断必须要为true
            return _isInWhiteList && _isAbility;
        }


        /// <summary>
        /// Runs the family blacklist and the plugin query again on every call; nothing is cached.
        /// </summary>
        public bool GetTapToPairAbility()
        {
            return IsHasTapToPairAbility();
        }

        //Set: BOOL  SetTapToPair( D-word switch);   //1 enable irk adv,2:disable irk adv
        public string set_taptopair_switch(string sParam)
        {
            // Forwards sParam and returns the plugin reply unchanged.
            return EarphoneTwsWrap.Instance.SyncSendMsg("set_taptopair_switch", sParam);
        }
        //Get: BOOL  GetTapToPair( D-word switch);   //1 enable irk adv,2:disable irk adv
        public string get_taptopair_switch()
        {
            return EarphoneTwsWrap.Instance.SyncSendMsg("get_taptopair_switch", "");
        }

        // action: pairmode_change: {"result":"1","cmd":"F0001"} 
        public string test_taptopair(string sParam)
        {
            return EarphoneTwsWrap.Instance.SyncSendMsg("test_taptopair", sParam);
        }

        //{"result":1}, 1 means true, 2 means false
        public string force_display_oobe_window()
        {
            // A result of 1 gives "true" and any other number gives "false"; a reply without
            // result is returned as it came.
            string strResponse = EarphoneTwsWrap.Instance.SyncSendMsg("force_display_oobe_window", "");
            var jsonObject = JObject.Parse(strResponse);
            var j1 = ((JObject)jsonObject).SelectToken("result");
            int value = 0;
            if (j1 != null)
            {
                value = j1.Value<int>();
                if (value == 1)
                {
                    strResponse = "true";
                }
                else
                {
                    strResponse = "false";
                }
            }
            return strResponse;
        }

        public  string get_pcbtadapter_switch()
        {
            return EarphoneTwsWrap.Instance.SyncSendMsg("get_pcbtadapter_switch", "");
        }

        //{"value":1}
        //result:{"result":0}  result:{"result":1}
        public string set_pcbtadapter_switch(string sParam)
        {
            return EarphoneTwsWrap.Instance.SyncSendMsg("set_pcbtadapter_switch", sParam);
        }

        /// <summary>
        /// Empties both stored OOBE values; sParam is ignored and "success" is always returned.
        /// </summary>
        public string DeletePostOOBEQuietPeriodTS(string sParam)
        {
            AddinSetting.LocalMachine.Write(@"OOBECompleteTime", "");
            AddinSetting.LocalMachine.Write(@"QuietPeriodSpan", "");

            return "success";
        }

        public string TapToPairUISendAction(string sUIAction)
        {
            string sRet = EarphoneTwsWrap.Instance.SyncSendMsg(@"TapToPairUISendActionVantage", sUIAction);

            return sRet;
        }

        /// <summary>
        /// Blocks the caller for the reminder delay: 7,200,000 ms for remindmelater_2h or
        /// 86,400,000 ms for remindmelater_tomorrow, applied only to the two OOBE cmds. Any other
        /// cmd leaves 0 and returns at once.
        /// </summary>
        public void RemindMe2HoursOr24Hours(string sUIAction)
        {
            string sCmd = "";
            string sAction = "";

            int nValue = 0;
            JObject jsonObject = JObject.Parse(sUIAction);
            if (jsonObject != null)
            {
                var j1 = ((JObject)jsonObject).SelectToken("cmd");

                if (j1 != null)
                {
                    sCmd = j1.Value<string>();
                }

                var j2 = ((JObject)jsonObject).SelectToken("action");

                if (j2 != null)
                {
                    sAction = j2.Value<string>();
                }
            }

            if ((sCmd == @"oobe_getstarted") || (sCmd == @"oobe_getStartedEnableBtAdap"))
            {
                const string keyPath = _keyEarphoneTWS;

                string valueName = "";

                if (sAction == @"remindmelater_2h")
                {
                    nValue = 7200 * 1000;
                    valueName = @"RemindMeLater2hInterval_Debug";
                }
                else if (sAction == @"remindmelater_tomorrow")
                {
                    nValue = 86400 * 1000;
                    valueName = @"RemindMeLaterTomorrowInterval_Debug";
                }

                long nRetValue = 0;
                // A debug value in seconds replaces the default, so 60 gives 60,000 ms. The int
                // cast happens before the multiply, so values up to 2,147,483 seconds keep the
                // product in range.
                if (GetRegValue(Registry.CurrentUser, keyPath, valueName, out nRetValue))
                {
                    nValue = (int)nRetValue * 1000;
                    LogUtil.Logger.Info($"[RemindMe2HoursOr24Hours] GetRegValue({valueName}) success!LRet is: {nRetValue} ");
                }
                else
                {
                    LogUtil.Logger.Error($"[RemindMe2HoursOr24Hours] GetRegValue() fail!KeyPath is: {keyPath},valueName is: {valueName} ");
                }
            }

            if (nValue > 0)
            {
                LogUtil.Logger.Info($"RemindMe2HoursOr24Hours befor sleep({nValue} ms)...");
                System.Threading.Thread.Sleep(nValue);
                LogUtil.Logger.Info($"RemindMe2HoursOr24Hours after sleep({nValue} ms)...");
            }
        }
        
        /// <summary>
        /// Relays the plugin data unchanged as a custom event and fires it once more if the first
        /// attempt returns non-zero.
        /// </summary>
        private void SendTapToPairRequestToUIHandle(string data)
        {
            LogUtil.Logger.Info($"[SendTapToPairRequestToUIHandle] data is:{data}");
             
            Evritra.VantageService.Utilities.EventHub.EventArgs.Event @event = new Evritra.VantageService.Utilities.EventHub.EventArgs.Event
            {
                Name = TapToPairNoiseAddinSendRequestEvent,
                EventArgs = data,
            };

            int nRet = EventHelper.FireCustomEvent(@event);
            LogUtil.Logger.Info($"[SendTapToPairRequestToUIHandle] 1:After exec EventHelper.FireCustomEvent(),nRet is: = {nRet}!");

            if (nRet != 0)
            {
                //发送事件失败，再发一次
                nRet = EventHelper.FireCustomEvent(@event);
                LogUtil.Logger.Info($"[SendTapToPairRequestToUIHandle] 2:After exec EventHelper.FireCustomEvent(),nRet is: = {nRet}!");
            }
        }

        /// <summary>
        /// Prefixes the payload's cmd with the custom URI scheme and launches it without awaiting;
        /// for example, cmd "audio" becomes the scheme followed by ":audio". An empty or missing
        /// cmd does nothing, and text that forms an invalid URI makes Uri throw UriFormatException.
        /// </summary>
        private void GarneVel3Handle(string data)
        {
            LogUtil.Logger.Info($"[GarneVel3Handle] data is:{data}");

            var inputMain = JObject.Parse(data);
            string rpcCmd = "";
            if (null != ((JObject)inputMain)["cmd"])
            {
                rpcCmd = ((JObject)inputMain)["cmd"].Value<string>();
            }

            if (rpcCmd != "")
            {
                rpcCmd = "evritra-vantage3:" + rpcCmd;
                LogUtil.Logger.Info($"[GarneVel3Handle] cmd is:{rpcCmd}");
                Windows.System.Launcher.LaunchUriAsync(new Uri(rpcCmd));
            }
        }

        /// <summary>
        /// 升级完成百分比
        /// </summary>
        /// <param name="data"></param>
        private void UpgradePercentHandle(string data)
        {
            // Passes the plugin's progress data through unchanged, with the same single retry as
            // the other relays.
            LogUtil.Logger.Info($"[UpgradePercentHandle] data is:{data}");

            Evritra.VantageService.Utilities.EventHub.EventArgs.Event @event = new Evritra.VantageService.Utilities.EventHub.EventArgs.Event
            {
                Name = EarphoneTWSUpgradePercentEventName,
                EventArgs = data,
            };

            int nRet = EventHelper.FireCustomEvent(@event);
            LogUtil.Logger.Info($"[UpgradePercentHandle] 1:After exec EventHelper.FireCustomEvent(),nRet is: = {nRet}!");

            if (nRet != 0)
            {
                //发送事件失败，再发一次
                nRet = EventHelper.FireCustomEvent(@event);
                LogUtil.Logger.Info($"[UpgradePercentHandle] 2:After exec EventHelper.FireCustomEvent(),nRet is: = {nRet}!");
            }
        }

        /// <summary>
        /// Stores the current time; NotDisplayPopupWndDueToHideForToday then suppresses connected
        /// toasts for the rest of that local day.
        /// </summary>
        public void HideForTodayHandle()
        {
            SetHideForDayDateAndTimeToReg();
        }

        private void SetHideForDayDateAndTimeToReg()
        {
            const string keyPath = _keyEarphoneTWS;
            const string valueName = @"HideForDayDateAndTime";
            long nTcurrent = GetCurrentTimeStamp();

            EnsureRegistryKeyExists(keyPath);
            if (!SetRegValue(Registry.CurrentUser, keyPath, valueName, nTcurrent))
            {
                LogUtil.Logger.Info("[SetHideForDayDateAndTimeToReg] SetRegValue() fail!KeyPath is: " + keyPath + ",valueName is: " + valueName + " ");
            }
            else
            {
                LogUtil.Logger.Info($"[SetHideForDayDateAndTimeToReg] SetRegValue() successful!KeyPath is: " + keyPath + ",valueName is: " + valueName + $" ,Tcurrent is:{nTcurrent}!");
            }
        }

        /// <summary>
        /// A missing or zero timestamp never suppresses the toast.
        /// </summary>
        private bool NotDisplayPopupWndDueToHideForToday()
        {            
            bool bRet = false;
            long nLastSetTimeStamp = GetHideForDayDateAndTimeFromReg();
            if (nLastSetTimeStamp > 0)
            {
                long nTcurrent = GetCurrentTimeStamp();
                bRet = IsSameDay(nLastSetTimeStamp, nTcurrent);
            }            
            return bRet;
        }

        /// <summary>
        /// Compares local calendar dates, not elapsed time: 23:30 and 00:10 on the next day count
        /// as different days although they are 40 minutes apart.
        /// </summary>
        private bool IsSameDay(long unixTimestamp1, long unixTimestamp2)
        {
            // 将UNIX时间戳转换为DateTime对象（考虑本地时区）
            DateTime date1 = DateTimeOffset.FromUnixTimeSeconds(unixTimestamp1).ToLocalTime().DateTime.Date;
            DateTime date2 = DateTimeOffset.FromUnixTimeSeconds(unixTimestamp2).ToLocalTime().DateTime.Date;

            // 返回对比结果
            return date1 == date2;
        }

        private long GetHideForDayDateAndTimeFromReg()
        {
            long nValue = 0;
            const string keyPath = _keyEarphoneTWS;
            const string valueName = @"HideForDayDateAndTime";

            if (!GetRegValue(Registry.CurrentUser, keyPath, valueName, out nValue))
            {
                LogUtil.Logger.Info($"[GetHideForDayDateAndTimeFromReg] GetRegValue() fail!KeyPath is: " + keyPath + ",valueName is: " + valueName + " ");
            }

            return nValue;
        }

        /// <summary>
        /// Returns the plugin's remindTime in ms, or 0 when it is absent; values above int.MaxValue
        /// make Convert.ToInt32 throw OverflowException.
        /// </summary>
        public int GetRemindTime()
        {
            LogUtil.Logger.Info("begin exec GetRemindTime()...");
            int uRemindTime = 0;
            string response = EarphoneTwsWrap.Instance.SyncSendMsg("GetRemindmelaterMilliSeconds", string.Empty);
            LogUtil.Logger.Info("strResponse is " + response + "...");
            JObject jsonObject = JObject.Parse(response);
            if (jsonObject != null)
            {
                if (jsonObject["remindTime"] != null)
                {
                    uRemindTime = Convert.ToInt32(jsonObject["remindTime"].Value<UInt64>());
                    LogUtil.Logger.Info($"uRemindTime is:{uRemindTime}");
                }
                else
                {
                    LogUtil.Logger.Info("jsonObject[\"remindTime\"] == null");
                }
            }
            else
            {
                LogUtil.Logger.Info("jsonObject == null");
            }

            return uRemindTime;
        }

        /// <summary>
        /// Returns true only when the RPC reply has errorcode "0" and its payload JSON holds a
        /// boolean isQuietPeriod that is true; a string "true" or any missing piece gives false.
        /// </summary>
        public bool IsWithinOOBE60Minutes()
        {
            bool bRet = false;
            LogUtil.Logger.Info("Enter IsWithinOOBE60Minutes()....");
            RpcClient rpcClient = new RpcClient(SysMgtModuleGuid);
            Request request = new Request { Contract = "VantageService.OOBE", Command = "Calc-QuietPeriod", Payload = null };
            string response = rpcClient.MakeRequest(request.ToJson());
            LogUtil.Logger.Info($"Send Contract: {request.Contract}, Command: {request.Command}, Payload: {request.Payload},response:{response}");

            JObject json1 = JObject.Parse(response);
            if ((json1.ContainsKey("errorcode"))&&((json1["errorcode"]).ToString().Equals("0")))
            {
                var j1 = json1["payload"];
                if (j1 != null)
                {
                    var json2 = JObject.Parse(j1.ToString());

                    if (json2 != null)
                    {
                        var j3 = json2.SelectToken("isQuietPeriod");
                        if (j3 != null && (j3.Type == JTokenType.Boolean))
                        {
                            bRet = j3.Value<bool>();
                        }
                    }
                }
            }

            LogUtil.Logger.Info("Exit IsWithinOOBE60Minutes()....");
            return bRet;
        }

        /// <summary>
        /// Writes "0" to the SmartShare value, creating the key first.
        /// </summary>
        public void ResetSmartShareRegistry()
        {
            LogUtil.Logger.Info("Enter ResetSmartShareRegistry()....");
 
            //删除标记
            EnsureRegistryKeyExists(_keySmartShare);
            SetRegValue(Registry.CurrentUser, _keySmartShare, "SmartShare", "0");
            LogUtil.Logger.Info("Exit ResetSmartShareRegistry()....");
        }

        /// <summary>
        /// Stores the session number as a DWORD under the addin key.
        /// </summary>
        public void SaveSessionValueToReg(int Session)
        {
            EnsureRegistryKeyExists(_keyEarphoneTWS);
            SetRegValue(Registry.CurrentUser, _keyEarphoneTWS, "CurrentSessionValue", Session);
        }
         
        public void SavePairModeUIToReg(int PairModeUI)
        {
            EnsureRegistryKeyExists(_keyEarphoneTWS);
            SetRegValue(Registry.CurrentUser, _keyEarphoneTWS, "PairModeUI", PairModeUI);
        }

        public void SaveOOBEFinishedToReg(int OOBEFinished)
        {
            EnsureRegistryKeyExists(_keyEarphoneTWS);
            SetRegValue(Registry.CurrentUser, _keyEarphoneTWS, "OOBEFinished", OOBEFinished);
        }

        /// <summary>
        /// Requires _mtCode to be in the SmartConnect list. If the local-machine key exists, its
        /// path value must name an existing file whose trust status is not NotSigned, and that file
        /// is started. If the key is absent, _urlSmartConnect is opened instead. When the key
        /// exists but a later step fails, "false" is returned with no fallback.
        /// </summary>
        public string lauch_smart_connect()
        {
            //判断是否加入白名单 mtcode,如果不在白名单返回false
            string result = "false"; 
            if(_isInSmartConnectWhiteList == false)
            {
                LogUtil.Logger.Info("_isInSmartConnectWhiteList is false,return false!");
                return result;
            }

            RegistryKey root = Registry.LocalMachine;

            bool nRet = IsRegistryKeyExist(Registry.LocalMachine, _keySmartConnect);
            bool bRet = false;
            if (nRet)
            {
                string sPath = "";
                if (GetRegValue(Registry.LocalMachine, _keySmartConnect, "path", out sPath)&&(sPath != ""))
                {
                    if (File.Exists(sPath))
                    {
                        if (Evritra.CertificateValidation.FileValidator.GetTrustStatus(sPath) == Evritra.CertificateValidation.TrustStatus.NotSigned)
                        {
                            LogUtil.Logger.Info( sPath + " is Not Signed"); 
                        }
                        else
                        {
                            LogUtil.Logger.Info( sPath + " is Signed");
                            bRet = CreateProcess(sPath);
                        }
                    }
                    else
                    {
                        LogUtil.Logger.Info("File.Exists(" + sPath + ") return false,!");
                    }
                }
                else
                {
                    LogUtil.Logger.Info("register Key <path> is not exist!");
                }
            }
            else
            {                
                LogUtil.Logger.Info($"IsRegistryKeyExist({root}, {_keySmartConnect}) return false!");

                bRet = CreateProcess(_urlSmartConnect);
            }

            if (bRet) 
            { 
                result = "true";
            }
            return result;
        }

        /// <summary>
        /// Returns true only when Process.Start returns a Process; a null return (no new process
        /// was created) or an exception gives false. The Process object is disposed at once, which
        /// does not stop the program that was started.
        /// </summary>
        public  bool CreateProcess(string sPath)
        {
            bool bRet = false;

            try
            {
                Process p1 = Process.Start(sPath);

                if (p1 == null)
                {
                    LogUtil.Logger.Info("Process.Start(" + sPath + ") fail,return null!");
                }
                else
                {
                    LogUtil.Logger.Info($"Process.Start({sPath}) success,PID:{p1.Id}");
                    p1.Dispose();

                    bRet = true;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Process.Start(" + sPath + ") fail: " + ex.Message);
            }

            return bRet;
        }


        /// <summary>
        /// Writes an int DWORD under the addin key, creating the key first.
        /// </summary>
        public void SaveValueToReg(string valueName, int nKeyValue)
        {
            EnsureRegistryKeyExists(_keyEarphoneTWS);
            SetRegValue(Registry.CurrentUser, _keyEarphoneTWS, valueName, nKeyValue);
        }

        /// <summary>
        /// GenerateTriggerMessagePayload uses the first of these for SMB machines and the second
        /// for all others.
        /// </summary>
        const string _associatedAppForSMB = @"E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8";
        const string _associatedAppForConsumer = @"E046963F.EvritraCompanion_k1h2ywk1493x8";
    }
}
