/*
 * Keeps one shared agent that links the add-in's scenario features to an engine reached through
 * SEScenarioWrap messages under module "F0900", and to other contracts reached through RpcClient
 * requests. Construction loads DispatcherConfig.xml into Config._dispatchSetting, registers
 * RecMessage as the engine callback, sends init and subscribe, syncs the audio mode, loads the
 * reg_event map and runs first-run import before probing ability. Engine "dispatcher" events go
 * through RecMessage to ParseDispatchAddin and DispathAddin, which turn predicted values into set
 * commands, and then GetCurrentProfileV2 reads every feature back into a JSON profile.
 * SetModeSmart closes a manual wait handle that the dispatcher task reopens, so profile reads wait
 * for the dispatch to finish, and per-feature support answers are cached by feature name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Text;
using GarneVel;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using EventCenter;
using SmartScenarioAddin.Tool;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities;
using Newtonsoft;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace SmartScenarioAddin.ContractHandlers
{
    public class ScenarioAgent
    {
        /// <summary>
        /// These value names live under the F0900 module key in HKEY_CURRENT_USER. An absent
        /// IsFirstRun value triggers the first-run import, and an absent IsShowTips value is read
        /// as 1.
        /// </summary>
        private const string RegistryIsShowTips = "IsShowTips";
        private const string RegistryLastPredict = "scene_predict";
        private const string RegistryIsFirstRun = "IsFirstRun";
        private const string RegistryUseInVanage = "UseInVantage";

        private static ScenarioAgent _instance;
        private bool _smartMode;
        /// <summary>
        /// Maps an upper-cased Path.Combine(key_path, key_name) to its friend name, as read from
        /// config.json. SaveOtherAddinSetting forwards a registry change only when its path and key
        /// appear here.
        /// </summary>
        private Dictionary<string, string> _regCache;

        /// <summary>
        /// Set by the dispatcher task in RecMessage after DispathAddin returns. Because it is an
        /// AutoResetEvent, each Set releases a single waiter.
        /// </summary>
        public AutoResetEvent SetSceneModeEventSignal
        {
            get { return _autoResetEvent; }
        }

        /// <summary>
        /// Starts signaled, so GetCurrentProfileV2 passes straight through until SetModeSmart
        /// resets it. Only the dispatcher task in RecMessage sets it again.
        /// </summary>
        public ManualResetEvent ManualResetEventAllowGetCurrentProfileV2
        {
            get { return _manualResetEventAllowGetCurrentProfileV2; }
        }

        /// <summary>
        /// True only when the last ability or get_scene_status reply carried chgtype 2.
        /// </summary>
        public bool SmartMode
        {
            get { return _smartMode; }
        }

        /// <summary>
        /// Becomes null when the last reply had no stype, and a null value never equals the
        /// registry-derived scene in GetCurrentProfileV2.
        /// </summary>
        public int? LastPredictScene
        {
            get { return _lastPredictScene; }
        }

        private DispatcherConfigs DispachSetting
        {
            get { return Config._dispatchSetting; }
        }

        /// <summary>
        /// Starts at 3, the same value LastPredictSceneInAutoMode returns when the registry holds
        /// nothing usable.
        /// </summary>
        private int? _lastPredictScene = 3;
        private AutoResetEvent _autoResetEvent = new AutoResetEvent(false);
        /// <summary>
        /// Starts as AC, so the first TriggerPowerChangeEvent seen on battery counts as a change
        /// and triggers a sync.
        /// </summary>
        private bool _lastIsAC = true;
        private ManualResetEvent _manualResetEventAllowGetCurrentProfileV2 = new ManualResetEvent(true);
        /// <summary>
        /// Keyed by child feature name. It is filled both from GetAbility and from
        /// GetCurrentProfileV2, and the latter can run on the Task that RecMessage starts.
        /// </summary>
        private ConcurrentDictionary<string, bool> _isSupportFeatureCache = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// The order of steps matters here. The dispatch config must be loaded before
        /// DispatcherSetting.Init and the default write. RecMessage is registered before init and
        /// subscribe are sent. _regCache is read before ActionsForFirstRun, because
        /// ImportOldUserConfiguration relies on SaveOtherAddinSetting, which checks it.
        /// </summary>
        private ScenarioAgent()
        {
            LogUtil.Logger.Info("==================ScenarioAgent Constructor===============");
            //work around when page load defaul is cs, make it pc
            FUJI.WorkAroundForCommercialStatusDefault();
            //fuji type detect
            FUJI.FUJITypeDetect();
            Tool.Tool.UpdateVantageType();
            // Both DispatcherConfig.xml and plugins\SEScenePlugin\config.json are resolved
            // relative to the folder of the executing assembly.
            string slnDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly()?.Location);
            Config._dispatchSetting = Config.DeserializeDispatchConfigs(slnDir + @"\DispatcherConfig.xml");
            if (Config._dispatchSetting == null)
                LogUtil.Logger.Error("can not load dispatch setting");
            DispatcherSetting.Init();

            // pupulate default settings
            FUJI.WriteScenarioDefault(Config._dispatchSetting.DefaultOnMTCodes, true);

            // 上次预测场景
            int lastPredict = LastPredictSceneInAutoMode();

            // RecMessage is static and reaches the agent through Instance. A call on another
            // thread that arrives while this constructor is still running waits on _obj until
            // construction finishes.
            SEScenarioWrap.Instance.RegisterSEMessage(new Func<string, string, string, string>(RecMessage));

            SEScenarioWrap.Instance.SyncSendMsg("F0900", "init", "");
            SEScenarioWrap.Instance.SyncSendMsg("F0900", "subscribe", EventCenter.EventCenter.GetL1L2EventParameters());

            //增加同步数据到SE的逻辑
            SyncFeaturesSettings(false, lastPredict);

            // This must run before ActionsForFirstRun, because imported values are forwarded only
            // for keys found in this map.
            _regCache = DeserializeRegCache(Path.Combine(slnDir, @"plugins\SEScenePlugin\config.json"));

            SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
            ActionsForFirstRun();
            // Probing ability also fills _isSupportFeatureCache for every configured child
            // feature.
            GetAbility();
        }

        private static readonly object _obj = new object();

        /// <summary>
        /// Serializes whole DispathAddin runs, including their trailing two-second pause. Because
        /// the field is public, code outside this class can take the same lock.
        /// </summary>
        public static object DispatchLockObject = new object();

        /// <summary>
        /// The first access runs the whole constructor while holding _obj, including engine
        /// messages, registry reads and file reads. Concurrent callers of Instance block until that
        /// work is done.
        /// </summary>
        public static ScenarioAgent Instance
        {
            get
            {
                lock (_obj)
                {
                    if (_instance is null)
                    {
                        _instance = new ScenarioAgent();
                    }
                    return _instance;
                }
            }
        }


        /// <summary>
        /// Reads chgtype and stype under "items" in the ability reply. For example,
        /// {"items":{"chgtype":2,"stype":1}} gives smart mode true and scene 1, and a keep-alive is
        /// requested. A missing chgtype compares null with 2 and so clears smart mode. The method
        /// returns true whenever the reply is non-empty, even if parsing failed.
        /// </summary>
        public bool GetAbility()
        {
            string gettoken = SEScenarioWrap.Instance.SyncSendMsg("F0900", "ability", "");
            try
            {
                JObject jobj = JObject.Parse(gettoken);
                _smartMode = jobj.SelectToken("items")?.SelectToken("chgtype")?.Value<int>() == 2 ? true : false;
                _lastPredictScene = jobj.SelectToken("items")?.SelectToken("stype")?.Value<int>();
                if (_smartMode)
                {
                    AddinEnvironment.RequestKeepAlive();
                    LogUtil.Logger.Info("GetAbility RequestKeepAlive");
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.ToString());
            }
            // Runs whether or not the reply parsed, so the support cache is filled in either case.
            GetIsSupportFeatureCache();
            return string.IsNullOrEmpty(gettoken) == false;
        }

        /// <summary>
        /// Subscribed in the constructor. It only tells the engine that display settings changed.
        /// </summary>
        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            SEScenarioWrap.Instance.SyncSendMsg("F0900", "display_changed", "");
        }

        /// <summary>
        /// Unlike the ability reply, chgtype and stype are read at the top level here. The registry
        /// tip flag is added as "isshowtips", and 1 is written when the value is absent. If
        /// anything throws, the raw engine reply is returned unchanged, although _smartMode may
        /// already have been updated.
        /// </summary>
        public string GetSceneStatus()
        {
            RegistryHelper registryHelper = new RegistryHelper();
            string ret = SEScenarioWrap.Instance.SyncSendMsg("F0900", "get_scene_status", "");
            JObject jobj = null;
            try
            {
                jobj = JObject.Parse(ret);
                _smartMode = jobj.SelectToken("chgtype")?.Value<int>() == 2 ? true : false;
                _lastPredictScene = jobj.SelectToken("stype")?.Value<int>();

                var isShowTipsVal = registryHelper.QueryValue(
                        "HKEY_CURRENT_USER\\SOFTWARE\\Evritra\\SmartEngine\\modules\\F0900", RegistryIsShowTips, true);
                int isShowTips;
                if (isShowTipsVal != null)
                {
                    isShowTips = int.Parse(isShowTipsVal);
                }
                else
                {
                    isShowTips = 1;
                    registryHelper.WriteValue("HKEY_CURRENT_USER\\SOFTWARE\\Evritra\\SmartEngine\\modules\\F0900",
                       RegistryIsShowTips, 1);
                }
                // JObject.Add throws when the reply already contains "isshowtips". The catch block
                // then returns the unmodified reply.
                jobj.Add("isshowtips", isShowTips);
                ret = JsonConvert.SerializeObject(jobj);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.ToString());
            }
            return ret;
        }

        /// <summary>
        /// The reset happens before the engine is told, so any GetCurrentProfileV2 call made
        /// afterwards blocks at WaitOne until the next dispatcher event reopens the handle. The
        /// other SetMode methods leave the handle alone.
        /// </summary>
        public string SetModeSmart()
        {
            Instance.ManualResetEventAllowGetCurrentProfileV2.Reset();
            return SEScenarioWrap.Instance.SyncSendMsg("F0900", "set_mode_smart", "");
        }

        public string SetModeWork()
        {
            return SEScenarioWrap.Instance.SyncSendMsg("F0900", "set_mode_work", "");
        }

        public string SetModeStudy()
        {
            return SEScenarioWrap.Instance.SyncSendMsg("F0900", "set_mode_study", "");
        }

        public string SetModeGame()
        {
            return SEScenarioWrap.Instance.SyncSendMsg("F0900", "set_mode_game", "");
        }

        public string SetModeVideo()
        {
            return SEScenarioWrap.Instance.SyncSendMsg("F0900", "set_mode_video", "");
        }

        public string SetModeMeeting()
        {
            return SEScenarioWrap.Instance.SyncSendMsg("F0900", "set_mode_meeting", "");
        }

        public string SetModeDcc()
        {
            return SEScenarioWrap.Instance.SyncSendMsg("F0900", "set_mode_dcc", "");
        }

        /// <summary>
        /// The payload is passed through unchanged, and the engine's reply is returned as-is.
        /// </summary>
        public string ManualModify(string payload)
        {
            return SEScenarioWrap.Instance.SyncSendMsg("F0900", "manual_modify", payload);
        }

        public string AutoModify(string payload)
        {
            return SEScenarioWrap.Instance.SyncSendMsg("F0900", "auto_modify", payload);
        }

        public string ManualReset()
        {
            return SEScenarioWrap.Instance.SyncSendMsg("F0900", "manual_reset", "");
        }

        public string AutoReset()
        {
            return SEScenarioWrap.Instance.SyncSendMsg("F0900", "auto_reset", "");
        }

        public string RecogPause()
        {
            return SEScenarioWrap.Instance.SyncSendMsg("F0900", "recog_pause", "");
        }

        public string RecogRestore()
        {
            return SEScenarioWrap.Instance.SyncSendMsg("F0900", "recog_restore", "");
        }

        /// <summary>
        /// Builds a map from child feature to predicted value, taken from the "profile" array
        /// entries whose moduleid equals the child's name. An entry is kept only when it differs
        /// from the current registry value. For example, value "2" against registry "1" is kept,
        /// while "2" against "2" is dropped. Entries under parent feature V4006, or with no
        /// registry value, are always kept. Empty input or any exception returns null.
        /// </summary>
        public Dictionary<ChildFeatureConfigs, string> ParseDispatchAddin(string dispatchJson, out bool reset)
        {
            if (string.IsNullOrEmpty(dispatchJson))
            {
                LogUtil.Logger.Error("ParseDispatchAddin: dispatchJson is null or empty");
                reset = false;
                return null;
            }
            reset = false;
            try
            {
                JObject jsonObj = JObject.Parse(dispatchJson);
                // reset becomes true only when the "reset" property's text is exactly "1". Values
                // such as true or "yes" leave it false.
                if (jsonObj.ContainsKey("reset") && jsonObj["reset"].ToString() == "1")
                {
                    reset = true;
                }
                DispatcherConfigs dispatcherSetting = Config._dispatchSetting;
                Dictionary<ChildFeatureConfigs, string> settingDict = new Dictionary<ChildFeatureConfigs, string>();
                foreach (FeatureConfig feature in dispatcherSetting.Features)
                {
                    foreach (ChildFeatureConfigs childFeature in feature.ChildFeatureList)
                    {
                        // Newtonsoft's SelectToken throws when the filter matches more than one
                        // entry. The catch below then turns the whole result into null.
                        var settingContextToken = jsonObj.SelectToken("profile." + "[?(@.moduleid == '" + childFeature.Name + "')]");
                        // 非SR功能不特殊处理，原只添加了不同的字段
                        if (settingContextToken != null)
                        {
                            RegistryHelper registryHelper = new RegistryHelper();
                            string currentCurrentSetting = registryHelper.QueryValue(childFeature.Path, childFeature.Key, true);
                            //公共获取SR的只有逻辑***
                            if (childFeature.Name == "V2001")
                            {
                                // For V2001, the registry value is converted with
                                // FeatureLogic.SRMapping before it is compared with the predicted
                                // value.
                                currentCurrentSetting = FeatureLogic.SRMapping(currentCurrentSetting);
                            }
                            //后边字段是appdispatcher json中存放预测结果的字段名
                            string settingContext = settingContextToken["value"].ToString();
                            // 优化需求， 当设置值发生变化时进行callfunction
                            if (currentCurrentSetting == null || currentCurrentSetting.Equals(settingContext) == false || feature.Name == "V4006")
                            {
                                settingDict.Add(childFeature, settingContext);
                            }
                        }
                    }
                }
                return settingDict;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message.ToString());
                return null;
            }
        }

        // 解析dispatch结构相同的方法要复用，解析dispathAddin方法抽取出来成一个独立方法。
        public bool DispathAddin(string json)
        {

            var settingDict = ParseDispatchAddin(json, out var reset);
            return settingDict is not null && DispathAddin(settingDict, reset);
        }

        /// <summary>
        /// Under DispatchLockObject, for each entry this finds the SetValueMap whose Value equals
        /// the predicted value and sends its SetCommond and SetParams to the child's Contract.
        /// Entries with Availability 0, entries blocked by disabled dispatch, and entries with no
        /// matching map are skipped without affecting the result. Only an RPC exception makes the
        /// method return false. RPC replies are not inspected.
        /// </summary>
        public bool DispathAddin(Dictionary<ChildFeatureConfigs, string> settingDict, bool reset)
        {
            lock (DispatchLockObject)
            {
                DispatcherSetting._isDispatching = true;
                LogUtil.Logger.Info($"[DispathAddin] set _isDispatching = true, num of settingDict: {settingDict.Count()}");
                bool retFlag = true;
                foreach (KeyValuePair<ChildFeatureConfigs, string> setting in settingDict)
                {
                    if (setting.Key.Availability == 0)
                    {
                        LogUtil.Logger.Error(setting.Key.Name + " is unavailable!");
                        continue;
                    }
                    if (setting.Key.IgnoreDisableDispatch == "false" && DispatcherSetting.IsSupportDispatch == false)
                    {
                        LogUtil.Logger.Error("Current supportDispatcher is disable, and " + setting.Key.Name + " IgnoreDisableDispatch is " + setting.Key.IgnoreDisableDispatch + ", so cannot make action");
                        continue;
                    }
                    SetValueMap setValueMap = setting.Key.ValueMap.FirstOrDefault(p => p.Value == setting.Value);
                    if (setValueMap != null)
                    {
                        string setParams = setValueMap.SetParams;
                        if (CommonTool.IsJson(setValueMap.SetParams))
                        {
                            JObject jsonObj = JObject.Parse(setValueMap.SetParams);
                            // For example, SetParams {"mode":1} with reset true is sent as
                            // {"mode":1,"reset":1}. SetParams that is not JSON is sent unchanged,
                            // with no reset flag.
                            jsonObj["reset"] = reset ? 1 : 0;
                            setParams = jsonObj.ToString();
                        }
                        else
                        {
                            LogUtil.Logger.Error(setting.Key.Name + " is not Json");
                        }
                        // Every RpcClient in this class is created with this same identifier
                        // string.
                        RpcClient rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                        Request request = new Request() { Contract = setting.Key.Contract, Command = setValueMap.SetCommond, Payload = setParams };
                        try
                        {
                            LogUtil.Logger.Trace("[DispathAddin] MakeRequest:" + request.ToJson());
                            string rpcRes = rpcClient.MakeRequest(request.ToJson());
                        }
                        catch (Exception ex)
                        {
                            retFlag = false;
                            LogUtil.Logger.Error(setting.Key.Name + " Scheduling failure " + "\r\n" +
                                ex.ToString());
                        }
                    }
                    else
                    {
                        LogUtil.Logger.Error("No relevant Settings were found");
                    }
                }
                // The pause happens inside the lock, with _isDispatching still true. The next
                // dispatch, and any other holder of DispatchLockObject, waits at least two
                // seconds.
                Thread.Sleep(2000);
                DispatcherSetting._isDispatching = false;
                LogUtil.Logger.Info("[DispathAddin] set _isDispatching = false");
                return retFlag;
            }
        }

        /// <summary>
        /// Forwards a registry change to the engine as reg_event, with the payload
        /// {"friendname":..., "newvalue":value}. This happens only when the path and key are in the
        /// dispatch config, dispatch is allowed for that child, and _regCache knows the key.
        /// Otherwise the method returns false.
        /// </summary>
        public bool SaveOtherAddinSetting(string path, string key, string value)
        {
            FeatureConfig featureConfig = Config._dispatchSetting.GetFeatureConfigByInfo(path, key);
            if (featureConfig == null)
            {
                return false;
            }
            ChildFeatureConfigs childFeatureConfigs = featureConfig.GetChildFeatureConfigs(path, key);
            if (childFeatureConfigs == null)
            {
                return false;
            }

            if (DispatcherSetting.IsSupportDispatch == false && childFeatureConfigs.IgnoreDisableDispatch == "false")
            {
                LogUtil.Logger.Error($"Current supportDispatcher is disable, and {childFeatureConfigs.Name} IgnoreDisableDispatch is {DispatcherSetting.IsSupportDispatch}, so cannot make action");
                return false;
            }

            // The lookup ignores case because both the stored keys and this probe are upper-cased.
            // For example, path "HKEY_CURRENT_USER\Foo" with key "Bar" becomes
            // "HKEY_CURRENT_USER\FOO\BAR".
            if (_regCache?.ContainsKey(Path.Combine(path, key).ToUpper()) == true)
            {
                string friend_name = _regCache[Path.Combine(path, key).ToUpper()];
                JObject json = new JObject();
                json["friendname"] = friend_name;
                json["newvalue"] = value;
                string ret = json.ToString();
                SEScenarioWrap.Instance.SyncSendMsg("F0900", "reg_event", ret);
                return true;
            }

            return false;

        }
        /// <summary>
        /// Calls IsSupportFeature for every configured child so later calls hit the cache. V40061
        /// and V40062 are queried again each time regardless.
        /// </summary>
        private void GetIsSupportFeatureCache()
        {
            var featureConfigs = Config._dispatchSetting?.Features;
            foreach (var feature in featureConfigs)
            {
                foreach (var child in feature?.ChildFeatureList)
                {
                    IsSupportFeature(child);
                }
            }
        }

        //get autoMode lastpredict From registry
        private int LastPredictSceneInAutoMode()
        {
            RegistryHelper registryHelper = new RegistryHelper();
            string lastpredict = registryHelper.QueryValue("HKEY_CURRENT_USER\\SOFTWARE\\Evritra\\SmartEngine\\modules\\F0900", RegistryLastPredict, true);
            string scene_mode = registryHelper.QueryValue("HKEY_CURRENT_USER\\SOFTWARE\\Evritra\\SmartEngine\\modules\\F0900", "scene_mode", true);

            if (!string.IsNullOrEmpty(scene_mode) && int.TryParse(scene_mode, out int sceneMode) && sceneMode == 2 &&
                !string.IsNullOrEmpty(lastpredict) && int.TryParse(lastpredict, out int ret) && ret != 3)
                return ret;

            return 3;
        }

        /// <summary>
        /// Builds a JSON object that maps each child with Availability 2 to a UI state string. The
        /// default is "0", and "99" means hidden. V4008 is stored under the key "dolby_mode". The
        /// object ends with "resetenable" from a fresh get_scene_status reply. Children blocked by
        /// disabled dispatch, and children with any other Availability, are left out entirely.
        /// </summary>
        public string GetCurrentProfileV2(bool sync = true)
        {

            if (sync)
            {
                // The audio mode is synced when not in smart mode, or when in smart mode and the
                // in-memory scene matches the registry's. For example, memory 1 with registry 1
                // syncs, while memory 1 with registry 3, or a null memory value, skips the sync.
                if (SmartMode == false || (LastPredictScene == LastPredictSceneInAutoMode() && SmartMode))
                {
                    SyncFeaturesSettings();
                }
            }
            // This can block indefinitely after SetModeSmart. RecMessage calls this method with
            // sync false only after reopening the handle.
            Instance.ManualResetEventAllowGetCurrentProfileV2.WaitOne();
            LogUtil.Logger.Info("start GetCurrentProfileV2");
            JObject retJson = new JObject();
            foreach (var feature in DispachSetting.Features)
            {
                foreach (var childFeature in feature.ChildFeatureList)
                {
                    if (DispatcherSetting.IsSupportDispatch == false && childFeature.IgnoreDisableDispatch == "false")
                    {
                        LogUtil.Logger.Error("Current supportDispatcher is disable, and " + childFeature.Name + " IgnoreDisableDispatch is " + childFeature.IgnoreDisableDispatch + ", so cannot make action");
                        continue;
                    }
                    if (childFeature.Availability == 2)
                    {

                        string retState = "0";
                        if (IsSupportFeature(childFeature))
                        {
                            RpcClient rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                            Request request = new Request() { Contract = childFeature.Contract, Command = childFeature.GetCommand.Name };
                            try
                            {
                                LogUtil.Logger.Trace("[GetCurrentProfileV2] MakeRequest:" + request.ToJson());
                                string response = rpcClient.MakeRequest(request.ToJson());
                                JObject jsonResponse = JObject.Parse(response);
                                LogUtil.Logger.Trace("[GetCurrentProfileV2] Return:" + jsonResponse.ToString());
                                response = jsonResponse["payload"].ToString();
                                // An empty Field means the whole payload is the ValueMap key.
                                // Otherwise the payload is parsed as JSON and Field names the
                                // property to look up. For example, Field "status" with payload
                                // {"status":1} looks up K "1" and returns its V.
                                if (string.IsNullOrEmpty(childFeature.GetCommand.Field))
                                {
                                    var pair = childFeature.GetCommand.ValueMap.FirstOrDefault(p => p.K == response);
                                    if (pair != null)
                                    {
                                        retState = pair.V;
                                    }
                                    else
                                    {
                                        LogUtil.Logger.Debug("pair is null, response = " + response);
                                    }
                                }
                                else
                                {
                                    // V4008 ignores the RPC payload and uses FeatureLogic's
                                    // current mode instead. It reports "99" when FeatureLogic says
                                    // the mode should not be shown.
                                    if (childFeature.Name == "V4008")
                                    {
                                        bool shouldshow;
                                        string adsMode = FeatureLogic.GetCurrentDolbyMode(out shouldshow);
                                        var pair = childFeature.GetCommand.ValueMap.FirstOrDefault(p => p.K == adsMode);
                                        if (!shouldshow)
                                        {
                                            retState = "99";
                                        }
                                        else if (pair != null)
                                        {
                                            retState = pair.V;
                                        }
                                    }
                                    else
                                    {
                                        jsonResponse = JObject.Parse(response);
                                        if (jsonResponse.ContainsKey(childFeature.GetCommand.Field))
                                        {
                                            var uiKey = jsonResponse[childFeature.GetCommand.Field];
                                            var pair = childFeature.GetCommand.ValueMap.FirstOrDefault(p => p.K == uiKey.ToString());
                                            if (pair != null)
                                            {
                                                retState = pair.V;
                                            }
                                            else
                                            {
                                                LogUtil.Logger.Debug("pair is null, uiKey = " + uiKey);
                                            }
                                            // For this child, IsAudioProfileEnabled 0 overrides
                                            // the state just mapped with "99".
                                            if (childFeature.Name == "dolby_mode")
                                            {
                                                var isAudioEnabled = jsonResponse["IsAudioProfileEnabled"].Value<int>();
                                                if (isAudioEnabled == 0)
                                                {
                                                    retState = "99";
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch
                            {
                                LogUtil.Logger.Error("GetCurrentProfileV2 get error" + " \r\n" +
                                    request.ToJson());
                            }
                        }
                        else
                        {
                            LogUtil.Logger.Error("==> GetCurrentProfileV2: " + childFeature.Name + " is not supported, set default value 0");
                        }
                        if (childFeature.Name == "V4008")
                        {
                            retJson.Add("dolby_mode", retState);
                        }
                        else
                        {
                            retJson.Add(childFeature.Name, retState);
                        }
                    }
                }
            }
            // This is a second engine round trip. If the reply fails to parse, "resetenable" stays
            // as an empty string.
            string ret = SEScenarioWrap.Instance.SyncSendMsg("F0900", "get_scene_status", "");
            string resetEnable = string.Empty;
            try
            {
                resetEnable = JObject.Parse(ret)?.SelectToken("resetenable")?.Value<string>();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.ToString());
            }
            retJson.Add("resetenable", resetEnable);
            return retJson.ToString();
        }

        /// <summary>
        /// Writing 0 makes later GetSceneStatus replies report isshowtips 0.
        /// </summary>
        public string CloseTips()
        {
            new RegistryHelper().WriteValue("HKEY_CURRENT_USER\\SOFTWARE\\Evritra\\SmartEngine\\modules\\F0900",
                RegistryIsShowTips, 0);
            return string.Empty;
        }

        public string AutomationTest(string json)
        {
            string ret = SEScenarioWrap.Instance.SyncSendMsg("F0900", "automation_test", json);
            return ret;
        }

        /// <summary>
        /// Runs the import and the tip initialization only while the IsFirstRun value is absent.
        /// Once 0 has been written, any later start skips both.
        /// </summary>
        private void ActionsForFirstRun()
        {
            RegistryHelper registryHelper = new RegistryHelper();
            string isFirstRun = registryHelper.QueryValue("HKEY_CURRENT_USER\\SOFTWARE\\Evritra\\SmartEngine\\modules\\F0900", RegistryIsFirstRun, true);
            if (isFirstRun == null)
            {
                ImportOldUserConfiguration();
                InitTipsState();
                registryHelper.WriteValue("HKEY_CURRENT_USER\\SOFTWARE\\Evritra\\SmartEngine\\modules\\F0900", RegistryIsFirstRun, 0);
            }
        }

        private void InitTipsState()
        {
            LogUtil.Logger.Info("InitTipsState");
            new RegistryHelper().WriteValue("HKEY_CURRENT_USER\\SOFTWARE\\Evritra\\SmartEngine\\modules\\F0900", RegistryIsShowTips, 1);
        }

        private void SetRegistryUseInVanage(int value)
        {
            LogUtil.Logger.Info("SetRegistryUseInVanage = " + value.ToString());
            new RegistryHelper().WriteValue("HKEY_CURRENT_USER\\SOFTWARE\\Evritra\\SmartEngine\\modules\\F0900", RegistryUseInVanage, value);
        }


        /// <summary>
        /// For each configured child that has a registry value, this forwards the value through
        /// SaveOtherAddinSetting. SuperResolutionStatus values are mapped with SRMapping first.
        /// Return values are ignored, so children without a _regCache entry are skipped silently.
        /// </summary>
        private void ImportOldUserConfiguration()
        {
            LogUtil.Logger.Info("ImportOldUserConfiguration");
            DispatcherConfigs settingDispatcher = Config._dispatchSetting;
            RegistryHelper registryHelper = new RegistryHelper();
            foreach (FeatureConfig feature in settingDispatcher.Features)
            {
                foreach (ChildFeatureConfigs child in feature.ChildFeatureList)
                {
                    string cInfo = registryHelper.QueryValue(child.Path, child.Key, true);
                    if (cInfo is not null)
                    {
                        if (child.Key == "SuperResolutionStatus")
                        {
                            SaveOtherAddinSetting(child.Path, child.Key, FeatureLogic.SRMapping(cInfo));
                        }
                        else
                        {
                            SaveOtherAddinSetting(child.Path, child.Key, cInfo);
                        }
                    }
                }
            }
        }
        public void Uninstall()
        {
            SEScenarioWrap.Instance.SyncSendMsg("F0900", "uninstall_resetsetting", "");
        }
        /// <summary>
        /// Cancels keep-alive only outside smart mode. It mirrors GetAbility, which requests
        /// keep-alive when in smart mode.
        /// </summary>
        public void AfterSessionLogon()
        {
            if (_smartMode == false)
            {
                AddinEnvironment.CancelKeepAlive();
                LogUtil.Logger.Info("AfterSessionLogon CancelKeepAlive");
            }
        }
        /// <summary>
        /// Decides support by sending the child's AbilityCommand and testing AbilityCondition
        /// against the reply. The condition is "AlwaysSupportAfterInstall", the special "V4001",
        /// "name=value" (compared without regard to case) or "name&gt;number" (compared as
        /// integers). A non-zero or missing errorcode, a failed request or an unmatched condition
        /// caches false under the child's name.
        /// </summary>
        private bool IsSupportFeature(ChildFeatureConfigs feature)
        {
            if (DispatcherSetting.IsSupportDispatch == false && feature.IgnoreDisableDispatch == "false")
            {
                LogUtil.Logger.Error("Current supportDispatcher is disable, and " + feature.Name + " IgnoreDisableDispatch is " + feature.IgnoreDisableDispatch + ", so cannot make action");
                return false;
            }
            if (feature == null)
            {
                return false;
            }

            // Every name other than these two is answered from the cache once it has been stored.
            if (_isSupportFeatureCache.ContainsKey(feature.Name) && feature.Name != "V40061" && feature.Name != "V40062")//V40061 V40062通过音效的几个接口来判断设备是否支持
            {
                return _isSupportFeatureCache[feature.Name];
            }

            // 通过命令来确定他是否支持
            RpcClient rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            Request request = new Request() { Contract = feature.Contract, Command = feature.AbilityCommand };
            LogUtil.Logger.Trace("[IsSupportFeature] MakeRequest:" + request.ToJson());

            JObject jObj;
            try
            {
                jObj = JObject.Parse(rpcClient.MakeRequest(request.ToJson()));
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("[IsSupportFeature] " + feature.Name + " request or parse failed: " + ex.Message);
                _isSupportFeatureCache[feature.Name] = false;
                return false;
            }
            LogUtil.Logger.Trace("[IsSupportFeature] Return:" + jObj.ToJson());

            if (jObj.ContainsKey("errorcode") && jObj["errorcode"].ToString().Equals("0"))
            {
                if (feature.AbilityCondition == "AlwaysSupportAfterInstall")
                {
                    _isSupportFeatureCache[feature.Name] = true;
                    return true;
                }
                // The result is cached under "V4009", not under the feature's name. Bit 0x0200 of
                // capability must be set and capacity must be true. For example, 0x0204 & 0x0200
                // gives 0x0200, so the result follows capacity, while 0x0004 gives false. A
                // payload of "null" returns false without caching, and a missing key falls through
                // to the generic checks.
                if (feature.AbilityCondition == "V4001")
                {
                    if (jObj["payload"].ToString().ToLower().Equals("null"))
                    {
                        return false;
                    }
                    JObject v4001Ability = null;
                    try
                    {
                        v4001Ability = JObject.Parse(jObj["payload"].ToString());
                    }
                    catch
                    {
                        LogUtil.Logger.Error(feature.Name + " ability parse json error");
                    }
                    if (v4001Ability is not null)
                    {
                        if (v4001Ability.ContainsKey("capability") && v4001Ability.ContainsKey("capacity"))
                        {
                            var capability = v4001Ability["capability"].Value<int>() & 0x0200;
                            var capacity = v4001Ability["capacity"].Value<bool>();
                            _isSupportFeatureCache["V4009"] = capability == 0x0200 ? capacity : false;
                            return _isSupportFeatureCache["V4009"];
                        }
                    }

                }
                //xtts黑名单为了SD也能用
                if (feature.Name == "V2003" && !FeatureLogic.IsXrite())
                {
                    _isSupportFeatureCache[feature.Name] = false;
                    return false;
                }
                // '=' is checked before '>', so a condition containing both is split on '='. For
                // example, "level>2" splits into ["level","2"].
                char flag = ' ';
                if (feature.AbilityCondition.Contains("="))
                {
                    flag = '=';
                }
                else if (feature.AbilityCondition.Contains(">"))
                {
                    flag = '>';
                }
                string[] splitAbilityCondition = feature.AbilityCondition.Split(flag);

                JObject executeResultsJson = null;
                try
                {
                    executeResultsJson = JObject.Parse(jObj["payload"].ToString());
                }
                catch
                {
                    LogUtil.Logger.Error(feature.Name + " ability parse json error");
                    _isSupportFeatureCache[feature.Name] = false;
                    return false;
                }

                JToken jToken = null;
                // The property is looked up first at the top level of the payload, then inside an
                // "item" object. Only when "item" is absent does the lookup fall back to the
                // capabilityList[0] JSONPath.
                bool exist = executeResultsJson.ContainsKey(splitAbilityCondition[0]);
                if (exist)
                {
                    jToken = executeResultsJson[splitAbilityCondition[0]];
                }
                else if (!exist && executeResultsJson.ContainsKey("item"))
                {
                    var itemJObject = executeResultsJson["item"] as JObject;
                    jToken = itemJObject?.ContainsKey(splitAbilityCondition[0]) == true ? itemJObject[splitAbilityCondition[0]] : null;
                }
                else if (!exist)
                {
                    if (!string.IsNullOrEmpty(executeResultsJson.SelectToken("capabilityList[0].capability[?(@.key=='IsDolbyAudioProfile')].value")?.ToString()))
                    {
                        jToken = executeResultsJson.SelectToken("capabilityList[0].capability[?(@.key=='IsDolbyAudioProfile')].value");
                    }
                }

                if (jToken != null)
                {
                    string value = jToken.ToString();
                    // For example, "enable=True" matches the value "true". "level>2" is true for
                    // "3" and false for "2". A non-numeric value in the '>' form makes int.Parse
                    // throw out of this method.
                    if ((flag == '=' && (splitAbilityCondition[1].ToLower() == value.ToLower())) ||
                            (flag == '>' && int.Parse(value) > int.Parse(splitAbilityCondition[1])))
                    {
                        _isSupportFeatureCache[feature.Name] = true;
                        return true;
                    }
                }
            }
            _isSupportFeatureCache[feature.Name] = false;
            return false;
        }

        /// <summary>
        /// Reads config.json as UTF-8 and takes friend_name, key_path and key_name from each
        /// eventsubscribe.reg_event item. A missing file, empty content or a missing array yields
        /// an empty map. Invalid JSON, or two items that upper-case to the same key, throws out to
        /// the constructor.
        /// </summary>
        private Dictionary<string, string> DeserializeRegCache(string file)
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();
            if (File.Exists(file) == true)
            {
                string content = File.ReadAllText(file, Encoding.UTF8);
                if (string.IsNullOrEmpty(content) == false)
                {
                    JObject jsonObj = JObject.Parse(content);
                    if (jsonObj.ContainsKey("eventsubscribe"))
                    {
                        JArray arr = jsonObj["eventsubscribe"]["reg_event"] as JArray;
                        if (arr is not null)
                        {
                            foreach (var item in arr)
                            {
                                string friend_name = item["friend_name"].ToString();
                                string key_path = item["key_path"].ToString();
                                string key_name = item["key_name"].ToString();
                                ret.Add(Path.Combine(key_path, key_name).ToUpper(), friend_name);
                            }
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Syncs only when the power line status differs from the last one seen, and records the
        /// new state after the session_power message. Offline and Unknown both count as DC.
        /// </summary>
        public void TriggerPowerChangeEvent()
        {
            bool isCurrentAC = SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Online;
            LogUtil.Logger.Info("TriggerPowerChangeEvent: current=" + (isCurrentAC ? "AC" : "DC") + ", last=" + (_lastIsAC ? "AC" : "DC"));
            if (isCurrentAC != _lastIsAC)
            {
                SyncFeaturesSettings(true);
                SEScenarioWrap.Instance.SyncSendMsg("F0900", "session_power", "");
                _lastIsAC = isCurrentAC;
            }
            else
            {
                LogUtil.Logger.Info("TriggerPowerChangeEvent: power state unchanged, skip sync");
            }
        }

        /// <summary>
        /// This is the engine callback. A dispatcher event starts a Task, which dispatches, sets
        /// both wait handles, then builds the profile without a sync and raises
        /// OnDispatcherTriggerEnded, so the callback itself returns at once. Only F4008
        /// get_dolby_mode returns a non-empty string. Other actions for F0006 and F4008 return
        /// empty without logging.
        /// </summary>
        private static string RecMessage(string moduleId, string action, string data)
        {
            if (moduleId == "EVENT" && action == "dispatcher")
            {
                Task t = new Task(() =>
                {
                    Instance.DispathAddin(data);
                    Instance.SetSceneModeEventSignal.Set();
                    Instance.ManualResetEventAllowGetCurrentProfileV2.Set();
                    EventCenter.EventCenter.OnDispatcherTriggerEnded(Instance.GetCurrentProfileV2(false));
                });
                t.Start();
            }


            else if (moduleId == "F0006")
            {
                if (action == "scene_state")
                {
                    EventCenter.EventCenter.OnAutoModeSceneChanged(data);
                }
            }
            else if (moduleId == "F4008")
            {
                if (action == "get_dolby_mode")
                {
                    bool shouldshow;
                    return FeatureLogic.GetCurrentDolbyMode(out shouldshow);
                }
            }

            else if (moduleId.StartsWith("LOG"))
            {
                CommonTool.WriteLog(action, data);
            }
            else if (moduleId == "BIGDATA" && action == "BIGDATA")
            {
                EventCenter.EventCenter.SendBigData(data);
            }
            else if (moduleId == "F3001")
            {
                EventCenter.EventCenter.OnL1L2Changed(data);
            }
            else if (moduleId == "F1019")
            {
                EventCenter.EventCenter.OnKnowledgeGraphChanged(data);
            }

            // 未知调用，打印日志便于排查
            else
            {
                LogUtil.Logger.Info("RecMessage: Unhandled message. moduleId=" + moduleId + ", action=" + action + ", data=" + data);
            }
            return string.Empty;
        }

        /// <summary>
        /// Sends the current audio mode, which is spliced in unquoted as a bare JSON token. For
        /// example, mode 2 with a power trigger sends {"mode":2,"power":true}. With lastpredict 1,
        /// it sends {"mode":2,"lastpredict":1}, and the power flag is dropped. An empty mode sends
        /// nothing.
        /// </summary>
        public void SyncFeaturesSettings(bool powerTrigger = false, int lastpredict = 0)
        {
            //Dolby
            string dolbyMode = FeatureLogic.GetCurrentDolbyMode(out bool shouldshow);
            if (string.IsNullOrEmpty(dolbyMode) == false)
            {
                string s = "{\"mode\":" + dolbyMode + "}";
                if (powerTrigger)
                {
                    s = "{\"mode\":" + dolbyMode + ",\"power\":true}";
                }
                if (lastpredict > 0 && lastpredict != 3)
                {
                    s = $"{{\"mode\":{dolbyMode},\"lastpredict\":{lastpredict}}}";
                }

                LogUtil.Logger.Info("[DispathAddin] Sync Dolby Settings: " + s);
                SEScenarioWrap.Instance.SyncSendMsg("0900", "sync_dolby_settings", s);
            }
        }
    }
}
