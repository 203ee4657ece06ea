/*
 * Connects the add-in to a native wireless library and to RPC services. Static delegate fields
 * pick the x64 or x86 exports once, from the process bitness. Public methods turn each feature
 * request into an action string plus a JSON payload for se_plugin_action, and most of them report
 * the new on/off state to AddinStatusMgr. The native side calls back into FnSeCallback_IMP to show
 * or dismiss toasts, fetch the scan list or send telemetry, and it also feeds the static events.
 * The lazy singleton constructor checks the DLL signature and then runs Initialize, which
 * registers callbacks, detects the platform and syncs feature states on a background task.
 */
using SmartDisplayAddin.ContractHandlers.AddinMgr;
using SmartDisplayAddin.AddinStatusMgrHandlers;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Management;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.TelemetryClient;
using Evritra.CertificateValidation;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using static SmartWirelessAddin.ContractHandlers.SmartWirelessAgent;
using RpcClient = GarneVel.RpcClient;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using EventHelper = Evritra.VantageService.Utilities.EventHub.EventHelper;
using EventSubscription = Evritra.VantageService.Utilities.EventHub.Subscription.EventSubscription;
using Event = Evritra.VantageService.Utilities.EventHub.EventArgs.Event;

namespace SmartWirelessAddin.ContractHandlers
{
    /// <summary>
    /// A process-wide singleton, reached through GetInstance. All native entry points and callback
    /// delegates are static, so every instance would share one native registration.
    /// </summary>
    public class SmartWirelessAgent
    {
        /// <summary>
        /// Registry path under HKLM. UpdateReg writes the AutoRun value here and GetStats reads it
        /// back. GetWifiSwitchStateFromWifiSecure reads a ForceEnableWifiSwitch value from the same
        /// key through a full hive path.
        /// </summary>
        private const string SmartGestureRegPath = @"SOFTWARE\Evritra\VantageService\AddinData\SmartWirelessAddin\SmartWireless";
        private const string StatusKey = "AutoRun";
        private const string DefaultKey = "IsSetDefault";
        /// <summary>
        /// Relative DLL paths, so the x86 or x64 subfolder is resolved against the add-in
        /// assembly's folder because every import uses DllImportSearchPath.AssemblyDirectory. The
        /// constructor passes the same relative name to AddinCVMgr.getFullPath for the signature
        /// check.
        /// </summary>
        private const string NativeDllName86 = "x86\\SESmartWireless.dll";
        private const string NativeDllName64 = "x64\\SESmartWireless.dll";

        // The AssociatedApp and filter strings are different for different plateform of Vantage.
        // Consumer Vantage: Full name of Consumer Vantage Store App (4 NR):                 E046963F.EvritraCompanion_k1h2ywk1493x8
        // Gen1 Baiying: Full name of Baiying ToastId Notification (4 NR):                   {8465B8DC-186B-4A1E-BFE2-AECE1E9BB001}_is1
        // Gen2 Baiying: Full name of Baiying Store App, new version (19.71.02 and later):   E046963F.ElbeVo_k1h2ywk1493x8
        private const string ApSwitchPopupToastIdConsumerVantage = "22B0017A-42FA-40A9-A227-68692FFA0919"; // for CV+2(20.23.26)/Vantage CBB client(21.27.04)
        /// <summary>
        /// Toast ids are compared against an incoming notificationId after ToUpper. Because these
        /// constants are already upper case, the match ignores the caller's casing.
        /// </summary>
        private const string ApSwitchPopupToastIdBaiying = "49C4C60F-9289-4413-892D-F89604B01C3A"; // for CSD's new 4win UI define(update time: 2022-06-06)

        // Set associatedApp for filter judgment.
        private const string AssociatedAppConsumerVantage = "E046963F.EvritraCompanion_k1h2ywk1493x8"; // for CV+2(20.23.26)/Vantage CBB client(21.27.04)
        /// <summary>
        /// Sent as associatedApp in every Trigger-Message payload. Initialize replaces it together
        /// with the toast id once it has worked out the platform.
        /// </summary>
        private const string AssociatedAppBaiying = "E046963F.ElbeVo_k1h2ywk1493x8"; // for Gen2 Baiying: Full name of Baiying Store App, new version (19.71.02 and later)

        // Addin id
        private const string ADDINID = "F3001";

        // filter to judge different platform
        private const string filterConsumerVantage = @"{
	        ""InstalledApps.Any"": ""E046963F.EvritraCompanion_k1h2ywk1493x8""
        }";
        /// <summary>
        /// Filters evaluated in order by FilterAble.EvaluateFilter in Initialize.
        /// filterConsumerVantage is tested first, so on a machine matching both filters the first
        /// platform's constants are used.
        /// </summary>
        private const string filterBaiying = @"{
            ""InstalledApps.Any"": [
                ""{8465B8DC-186B-4A1E-BFE2-AECE1E9BB001}_is1"",
                ""{8465B8DC-186B-4A1E-BFE2-AECE1E9BB5A9}_is1"",
                ""{8465B8DC-186B-4A1E-BFE2-AECE1E9BB000}_is1"",
                ""{8465B8DC-186B-4A1E-BFE2-AECE1E9BB002}_is1""
                ]
        }";

        /// <summary>
        /// Cdecl delegate for the native event callback that carries a type/value pair. Its
        /// instance is kept in a static field so the garbage collector cannot reclaim it while
        /// native code holds the function pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void DeleCallback(int type, int value);
        /// <summary>
        /// Cdecl delegate through which the native library hands log text back to managed code.
        /// DeleLogCallback_IMP relays that text to EventLogChanged.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void DeleLogCallback(string log);

        // Function signature of se_PluginAction
        // std::function<int(const char*/*strmodule*/, const char*/*action*/, const char*/*data*/, char* /*response*/, int /*repLen*/)>
        // In addin, first param strmodule is robot id, second param action is used to differentiate api method
        // Third parameter is input payload, forth parameter is the response payload
        // Five parameter is not String length in bytes but it is the max count of characters (Not inlcud '/0')that allowed to copy into the response.
        // Eg., The repLen of Chinese Char '你' is 1 (1 char)
        // eg., The repLen of Symbol '$' is 1 (1 char)
        // Return: 0 means success, negative value means error code.
        [UnmanagedFunctionPointer(CallingConvention.Cdecl,CharSet =CharSet.Unicode)]
        public delegate int _fnsecallback(string strmodule, string action, string data, ref string response, int repLen);

        /// <summary>
        /// These three static fields are what keep the callback delegates reachable for the process
        /// lifetime. The GC.KeepAlive calls in Initialize only extend reachability up to the point
        /// where they are called.
        /// </summary>
        private static DeleCallback deleCallbackHand;
        private static DeleLogCallback deleLogCallbackHand;
        private static _fnsecallback fnsecallback;
        /// <summary>
        /// Lazy&lt;T&gt; with its default ExecutionAndPublication mode, so the private constructor,
        /// including the signature check and Initialize, runs at most once even with concurrent
        /// GetInstance calls. An exception thrown by the constructor is cached and rethrown to
        /// later callers.
        /// </summary>
        private static readonly Lazy<SmartWirelessAgent> _instance =
            new Lazy<SmartWirelessAgent>(() => new SmartWirelessAgent());

        /// <summary>
        /// Each binding is picked once during static initialisation from
        /// Environment.Is64BitProcess, so callers never branch on bitness. The DLL itself is loaded
        /// on the first call through the binding, not here.
        /// </summary>
        private static readonly DelSWRegisterCallback SWRegisterCallback = Environment.Is64BitProcess
            ? new DelSWRegisterCallback(SWRegisterCallback64)
            : new DelSWRegisterCallback(SWRegisterCallback86);

        /// <summary>
        /// Log-callback registration bound to the DLL that matches the process bitness.
        /// </summary>
        private static readonly DelSWRegisterLogCallback SWRegisterLogCallback = Environment.Is64BitProcess
            ? new DelSWRegisterLogCallback(SWRegisterLogCallback64)
            : new DelSWRegisterLogCallback(SWRegisterLogCallback86);

        /// <summary>
        /// Writes repair status and count through ref ints. It is used by GetRepairStatus.
        /// </summary>
        private static readonly DelSWGetRepairStatus SWGetRepairStatus = Environment.Is64BitProcess
            ? new DelSWGetRepairStatus(SWGetRepairStatus64)
            : new DelSWGetRepairStatus(SWGetRepairStatus86);

        /// <summary>
        /// Binding for the SWSetAutoRepair export. No member shown calls it; SetAutoRepair goes
        /// through se_plugin_action instead.
        /// </summary>
        private static readonly DelSWSetAutoRepair SWSetAutoRepair = Environment.Is64BitProcess
            ? new DelSWSetAutoRepair(SWSetAutoRepair64)
            : new DelSWSetAutoRepair(SWSetAutoRepair86);

        /// <summary>
        /// Bound to the native export named SWUnlock, not to a name matching this field.
        /// </summary>
        private static readonly DelSWUnlockRecovery SWUnlockRecovery = Environment.Is64BitProcess
            ? new DelSWUnlockRecovery(SWUnlockRecvoery64)
            : new DelSWUnlockRecovery(SWUnlockRecvoery86);

        /// <summary>
        /// Starts a manual repair in the native library. It is reached through StartManualRepair.
        /// </summary>
        private static readonly DelSWStartManualRepair SWStartManualRepair = Environment.Is64BitProcess
            ? new DelSWStartManualRepair(SWStartManualRepair64)
            : new DelSWStartManualRepair(SWStartManualRepair86);

        /// <summary>
        /// Takes a step and a value. UnDoRepair always passes -1 as the value.
        /// </summary>
        private static readonly DelSWUnDoRepair SWUnDoRepair = Environment.Is64BitProcess
            ? new DelSWUnDoRepair(SWUnDoRepair64)
            : new DelSWUnDoRepair(SWUnDoRepair86);

        /// <summary>
        /// Registers the add-in id and the FnSeCallback_IMP callback with the native plugin core.
        /// It is called once from Initialize.
        /// </summary>
        private static readonly DelSEPluginInit SEPluginInit = Environment.Is64BitProcess
            ? new DelSEPluginInit(SEPluginInit64)
            : new DelSEPluginInit(SEPluginInit86);

        /// <summary>
        /// Main request channel. The action name selects the operation, the parameter is usually
        /// JSON, and the response string is marshalled in and copied back as UTF-16.
        /// </summary>
        private static readonly DelSEPluginAction SEPluginAction = Environment.Is64BitProcess
            ? new DelSEPluginAction(SEPluginAction64)
            : new DelSEPluginAction(SEPluginAction86);

        // AP Switch Popup ToastId
        // It must be changed, depending on running platform.

        // Consumer Vantage: Full name of Consumer Vantage Store App (4 NR):                 E046963F.EvritraCompanion_k1h2ywk1493x8
        // Gen1 Baiying: Full name of Baiying ToastId Notification (4 NR):                   {8465B8DC-186B-4A1E-BFE2-AECE1E9BB001}_is1
        // Gen2 Baiying: Full name of Baiying Store App, new version (19.71.02 and later):   E046963F.ElbeVo_k1h2ywk1493x8
        private static string _ApSwitchPopupToastId = ApSwitchPopupToastIdConsumerVantage;
        /// <summary>
        /// Both start with the first platform's values and are reassigned in Initialize. On an
        /// unknown platform both become empty strings.
        /// </summary>
        private static string _AssociatedApp = AssociatedAppConsumerVantage;

        /// <summary>
        /// x64 exports follow, interleaved with one x86 import. Each pair of x64/x86 declarations
        /// binds the same entry point in the DLL built for that bitness.
        /// </summary>
        [DllImport(NativeDllName64, EntryPoint = "SWRegisterCallback")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int SWRegisterCallback64(DeleCallback callback);

        [DllImport(NativeDllName64, EntryPoint = "SWRegisterLogCallback")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int SWRegisterLogCallback64(DeleLogCallback callback);

        [DllImport(NativeDllName64, EntryPoint = "SWGetRepairStatus")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int SWGetRepairStatus64(ref int status, ref int count);

        // Enable/Disable Auto repair
        [DllImport(NativeDllName64, EntryPoint = "SWSetAutoRepair")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int SWSetAutoRepair64(int status);

        // Unlock auto repair
        [DllImport(NativeDllName64, EntryPoint = "SWUnlock")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int SWUnlockRecvoery64();

        /// <summary>
        /// x86 counterpart of SWUnlockRecvoery64, bound to the same SWUnlock export.
        /// </summary>
        [DllImport(NativeDllName86, EntryPoint = "SWUnlock")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int SWUnlockRecvoery86();

        // Manual repair
        [DllImport(NativeDllName64, EntryPoint = "SWStartManualRepair")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int SWStartManualRepair64();

        // Init 5GWiFi auto switch module, you must call it in module init function.
        // callback <= se manager core pass this callback to you, and you can call this function to ask se manager core do something.
        // Return 0 mean success, And 算法模块 should start work.
        [DllImport(NativeDllName64, EntryPoint = "se_plugin_init")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int SEPluginInit64(
            // strmodule <= 5G WiFi auto switch addin module id("F3001")
            string strmodule,
            _fnsecallback callback);

        // Plugin do it's work
        // Param od1 pointer, Odd type should be: std::function<int(const char* /*strmodule*/, const char*/* action*/, const char* /*data*/, char* /*resp*/, int /*repLen*/)>
        // Return: 0 means success. Espically: return value of od(action, param, response) must be 0. others mean failed.
        [DllImport(NativeDllName64, EntryPoint = "se_plugin_action",CharSet =CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int SEPluginAction64(
            string szAction,
            string szParamter,
            ref string szResp
            );

        // Undo step
        [DllImport(NativeDllName64, EntryPoint = "SWUnDoRepair")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int SWUnDoRepair64(int step, int val);

        /// <summary>
        /// x86 exports, mirroring the x64 set one for one so the delegate fields above can switch
        /// between them.
        /// </summary>
        [DllImport(NativeDllName86, EntryPoint = "SWRegisterCallback")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int SWRegisterCallback86(DeleCallback callback);

        [DllImport(NativeDllName86, EntryPoint = "SWRegisterLogCallback")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int SWRegisterLogCallback86(DeleLogCallback callback);

        [DllImport(NativeDllName86, EntryPoint = "SWGetRepairStatus")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int SWGetRepairStatus86(ref int status, ref int count);

        // Auto repair
        [DllImport(NativeDllName86, EntryPoint = "SWSetAutoRepair")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int SWSetAutoRepair86(int status);

        // start manual repair
        [DllImport(NativeDllName86, EntryPoint = "SWStartManualRepair")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int SWStartManualRepair86();

        [DllImport(NativeDllName86, EntryPoint = "SWUnDoRepair")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int SWUnDoRepair86(int step, int val);

        // Init 5GWiFi auto switch module, you must call it in module init function.
        // callback <= se manager core pass this callback to you, and you can call this function to ask se manager core do something.
        // Return 0 mean success, And 算法模块 should start work.
        [DllImport(NativeDllName86, EntryPoint = "se_plugin_init")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int SEPluginInit86(
            // strmodule <= 5G WiFi auto switch addin module id("F3001")
            string strmodule,
            _fnsecallback callback);

        /// <summary>
        /// Unicode marshalling matches the x64 declaration, so both bitness variants pass UTF-16
        /// strings to se_plugin_action.
        /// </summary>
        [DllImport(NativeDllName86, EntryPoint = "se_plugin_action", CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int SEPluginAction86(
            string szAction,
            string szParamter,
            ref string szResp
            );

        // For Gaming wifi
        [DllImport(NativeDllName64, EntryPoint = "StartExe")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int StartExe(
            string path);

        /// <summary>
        /// Forces singleton creation on first use, which runs the signature check and starts
        /// background initialisation.
        /// </summary>
        public static SmartWirelessAgent GetInstance()
        {
            return _instance.Value;
        }
        /// <summary>
        /// Managed delegate types whose signatures match both the x64 and x86 imports, so one
        /// static field can hold either variant.
        /// </summary>
        public delegate int DelSWRegisterCallback(DeleCallback callback);
        public delegate int DelSWGetRepairStatus(ref int status, ref int count);
        public delegate int DelSWSetAutoRepair(int status);
        public delegate int DelSWStartManualRepair();
        public delegate int DelSWRegisterLogCallback(DeleLogCallback callback);
        public delegate int DelSWUnDoRepair(int status, int val);
        public delegate int DelSWUnlockRecovery();
        public delegate int DelSEPluginInit(string strmodule, _fnsecallback callback);
        public delegate int DelSEPluginAction(string action, string param, ref string response);

        /// <summary>
        /// Order matters here. The registry is written first, then the status manager is told ON or
        /// OFF, and only then is set_wl sent natively. The first two steps therefore happen even if
        /// the native call fails. Success is a native return of exactly 1, whereas the get_* calls
        /// in this class test for 0.
        /// </summary>
        public bool SetAutoRepair(int status)
        {
            UpdateReg(status);
            string response = string.Empty;
            string action = "set_wl";
            // Any status other than 1 sends 0. For example, status 1 gives {"F3001":{"F3001":1}},
            // while status 0 or 5 both give {"F3001":{"F3001":0}}. UpdateReg still stores the raw
            // value, such as 5.
            string param = status == 1 ? "{\"F3001\":{\"F3001\":1}}" : "{\"F3001\":{\"F3001\":0}}";
            if (status == 1)
            {
                AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.Wireless, AddinRequest.ON);
            }
            else
            {
                AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.Wireless, AddinRequest.OFF);
            }
            int ret = SEPluginAction(action, param, ref response);
            return ret == 1;
        }

        /// <summary>
        /// Calls the SWUnlock export directly; its return value is not passed on to the caller.
        /// </summary>
        public void UnlockRecovery()
        {
            SWUnlockRecovery();
        }

        /// <summary>
        /// The native call writes into zero-initialised locals, which are then logged and copied
        /// out. If the native side leaves them untouched, the caller receives 0 and 0.
        /// </summary>
        public void GetRepairStatus(ref int status, ref int count)
        {
            int repairStatus = 0;
            int repairCount = 0;
            SWGetRepairStatus(ref repairStatus, ref repairCount);
            LogUtil.Logger.Info($"GetRepairStatus:{repairStatus} {repairCount}");
            status = repairStatus;
            count = repairCount;
        }

        public void StartManualRepair()
        {
            SWStartManualRepair();
        }

        /// <summary>
        /// The second argument is fixed at -1; only the step is chosen by the caller.
        /// </summary>
        public void UnDoRepair(int step)
        {
            SWUnDoRepair(step, -1);
        }

        /// <summary>
        /// Reports the flag that the background task in Initialize sets as its last step. It stays
        /// false while that task runs, after a failed signature check, or if any step of the task
        /// threw.
        /// </summary>
        public bool InitStatus()
        {
            return _isInited;
        }

        /// <summary>
        /// Sends get_wl and reads F30014 from the JSON reply. The setters encode on as 2 and off as
        /// 1, so only 2 counts as open. A nonzero native return gives false without parsing. A zero
        /// return with a reply that is not a JSON object makes JObject.Parse throw to the caller.
        /// </summary>
        public bool GetWifiSwitchStatus()
        {
            string param = string.Empty;
            string response = string.Empty;
            string action = "get_wl";
            int ret = SEPluginAction(action, param, ref response);
            bool isOpen = false;
            if (ret == 0)
            {
                var responseObj = JObject.Parse(response);
                if (responseObj != null)
                {
                    isOpen = responseObj["F30014"].Value<int>() == 2;
                }
            }
            return isOpen;
        }

        /// <summary>
        /// The status manager is told ON or OFF before set_ap runs, whatever the native result. For
        /// example, true sends {"F3001":{"F30014":2}} and false sends {"F3001":{"F30014":1}}.
        /// </summary>
        public bool SetWifiSwitchStatus(bool isOpen)
        {
            string param = isOpen ? "{\"F3001\":{\"F30014\":2}}" : "{\"F3001\":{\"F30014\":1}}";
            string response = string.Empty;
            string action = "set_ap";
            if (isOpen)
            {
                AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.WirelessSwitch, AddinRequest.ON);
            }
            else
            {
                AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.WirelessSwitch, AddinRequest.OFF);
            }
            int ret = SEPluginAction(action, param, ref response);
            return ret == 1;
        }

        /// <summary>
        /// Performs no native call and no state change; it logs the request and returns the value
        /// it was given.
        /// </summary>
        public bool SetEnableWifiSwitch(bool isEnable)
        {
            bool result = false;
            LogUtil.Logger.Info($"SetEnableWifiSwitch: {isEnable}");
            result = isEnable;
            return result;
        }

        /// <summary>
        /// wifi_list is overwritten only when the native call returns 0, so on failure the caller
        /// keeps whatever it passed in.
        /// </summary>
        public bool GetWifiQuality(ref string wifi_list)
        {
            string param = string.Empty;
            string response = string.Empty;
            string action = "get_wifilist";
            int ret = SEPluginAction(action, param, ref response);
            LogUtil.Logger.Info("Got wifilist:" + response);
            if (ret == 0)
            {
                wifi_list = response;
            }
            return ret == 0;
        }

        /// <summary>
        /// The caller's responseString is marshalled in as the initial response buffer and replaced
        /// by the native output.
        /// </summary>
        public bool GetWifiBoostAbility(ref string responseString)
        {
            string param = string.Empty;
            string action = "get_boostability";
            int ret = SEPluginAction(action, param, ref responseString);
            return ret == 0;
        }

        /// <summary>
        /// Reads F30015 from the same get_wl reply that GetWifiSwitchStatus uses. It then calls
        /// GetWiFiAutoBoostStatus only for its side effect of registering or unregistering the
        /// scenario events; that result is discarded.
        /// </summary>
        public bool GetWifiBoostStatus()
        {
            string param = string.Empty;
            string response = string.Empty;
            string action = "get_wl";
            int ret = SEPluginAction(action, param, ref response);
            bool isOpen = false;
            if (ret == 0)
            {
                var responseObj = JObject.Parse(response);
                if (responseObj != null)
                {
                    isOpen = responseObj["F30015"].Value<int>() == 2;
                }
            }
            GetWiFiAutoBoostStatus();
            return isOpen;
        }

        /// <summary>
        /// Sends set_wb with F30015 as 2 or 1 after informing the status manager. It then mirrors
        /// the same on/off value into auto-boost, which also updates the event subscriptions. The
        /// return value reflects only set_wb.
        /// </summary>
        public bool SetWifiBoostStatus(bool isOpen)
        {
            string response = string.Empty;
            string action = "set_wb";
            string param = isOpen ? "{\"F3001\":{\"F30015\":2}}" : "{\"F3001\":{\"F30015\":1}}";
            if (isOpen)
            {
                AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.WirelessBoost, AddinRequest.ON);
            }
            else
            {
                AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.WirelessBoost, AddinRequest.OFF);
            }
            int ret = SEPluginAction(action, param, ref response);
            SetWiFiAutoBoostStatus(isOpen);
            return ret == 1;
        }

        /// <summary>
        /// The caller's payload is forwarded unchanged as the set_boostapp parameter.
        /// </summary>
        public bool SetWifiBoostApp(string payload)
        {
            string param = payload;
            string response = string.Empty;
            string action = "set_boostapp";
            int ret = SEPluginAction(action, param, ref response);
            return ret == 1;
        }

        /// <summary>
        /// Passes get_winapplist to the native library. The reply is returned through
        /// responseString, and a return of 0 counts as success.
        /// </summary>
        public bool GetWifiBoostWinAppList(ref string responseString)
        {
            string param = string.Empty;
            string action = "get_winapplist";
            int ret = SEPluginAction(action, param, ref responseString);
            return ret == 0;
        }

        /// <summary>
        /// Passes get_boostapplist to the native library. The list comes back through
        /// responseString, and a return of 0 counts as success.
        /// </summary>
        public bool GetWifiBoostBoostAppList(ref string responseString)
        {
            string param = string.Empty;
            string action = "get_boostapplist";
            int ret = SEPluginAction(action, param, ref responseString);
            return ret == 0;
        }

        /// <summary>
        /// The payload is passed through as-is and the icon data comes back in responseString.
        /// </summary>
        public bool GetWifiBoostAppIcon(string payload, ref string responseString)
        {
            string param = payload;
            string action = "get_winappicon";
            int ret = SEPluginAction(action, param, ref responseString);
            return ret == 0;
        }

        /// <summary>
        /// Same pass-through shape as GetWifiBoostAppIcon, using the get_boostapptime action.
        /// </summary>
        public bool GetWifiBoostAppTime(string payload, ref string responseString)
        {
            string param = payload;
            string action = "get_boostapptime";
            int ret = SEPluginAction(action, param, ref responseString);
            return ret == 0;
        }

        /// <summary>
        /// Reads F30016 (2 means on) from get_wab. Every call also re-syncs the two custom event
        /// subscriptions to that state. When the native call fails, isOpen stays false, so the
        /// events are unregistered.
        /// </summary>
        public bool GetWiFiAutoBoostStatus()
        {
            string param = string.Empty;
            string response = string.Empty;
            string action = "get_wab";
            int ret = SEPluginAction(action, param, ref response);
            bool isOpen = false;
            if (ret == 0)
            {
                var responseObj = JObject.Parse(response);
                if (responseObj != null)
                {
                    isOpen = responseObj["F30016"].Value<int>() == 2;
                }
            }

            if (isOpen)
            {
                // Subscribes to the scenario change events. They are handled by
                // SmartScenarioL1L2ChangeEventHandler and
                // SmartScenarioAutoManualModeChangeEventHandler.
                EventSubscription l1l2Event = new EventSubscription() { Name = "Evritra.SmartScenarioL1L2ChangeEvent" };
                EventHelper.RegisterCustomEvent(l1l2Event);
                LogUtil.Logger.Info("RegisterCustomEvent " + l1l2Event.Name);
                EventSubscription modeEvent = new EventSubscription() { Name = "Evritra.SmartScenarioAutoManualModeChangeEvent" };
                EventHelper.RegisterCustomEvent(modeEvent);
                LogUtil.Logger.Info("RegisterCustomEvent " + modeEvent.Name);
            }
            else
            {
                EventSubscription l1l2Event = new EventSubscription() { Name = "Evritra.SmartScenarioL1L2ChangeEvent" };
                EventHelper.UnRegisterCustomEvent(l1l2Event);
                LogUtil.Logger.Info("UnRegisterCustomEvent " + l1l2Event.Name);
                EventSubscription modeEvent = new EventSubscription() { Name = "Evritra.SmartScenarioAutoManualModeChangeEvent" };
                EventHelper.UnRegisterCustomEvent(modeEvent);
                LogUtil.Logger.Info("UnRegisterCustomEvent " + modeEvent.Name);
            }
            return isOpen;
        }

        /// <summary>
        /// Sends set_wab with F30016 set to 2 or 1. Subscription then follows the native return
        /// code: 1 registers both scenario events and any other value unregisters them, whichever
        /// isOpen was requested.
        /// </summary>
        public bool SetWiFiAutoBoostStatus(bool isOpen)
        {
            string response = string.Empty;
            string action = "set_wab";
            string param = isOpen ? "{\"F3001\":{\"F30016\":2}}" : "{\"F3001\":{\"F30016\":1}}";
            int ret = SEPluginAction(action, param, ref response);
            if (ret == 1)
            {
                EventSubscription l1l2Event = new EventSubscription() { Name = "Evritra.SmartScenarioL1L2ChangeEvent" };
                EventHelper.RegisterCustomEvent(l1l2Event);
                LogUtil.Logger.Info("RegisterCustomEvent " + l1l2Event.Name);
                EventSubscription modeEvent = new EventSubscription() { Name = "Evritra.SmartScenarioAutoManualModeChangeEvent" };
                EventHelper.RegisterCustomEvent(modeEvent);
                LogUtil.Logger.Info("RegisterCustomEvent " + modeEvent.Name);
            }
            else
            {
                EventSubscription l1l2Event = new EventSubscription() { Name = "Evritra.SmartScenarioL1L2ChangeEvent" };
                EventHelper.UnRegisterCustomEvent(l1l2Event);
                LogUtil.Logger.Info("UnRegisterCustomEvent " + l1l2Event.Name);
                EventSubscription modeEvent = new EventSubscription() { Name = "Evritra.SmartScenarioAutoManualModeChangeEvent" };
                EventHelper.UnRegisterCustomEvent(modeEvent);
                LogUtil.Logger.Info("UnRegisterCustomEvent " + modeEvent.Name);
            }
            return ret == 1;
        }

        /// <summary>
        /// Passes get_wab_applist to the native library and returns the list through
        /// responseString; a return of 0 counts as success.
        /// </summary>
        public bool GetAutoBoostAppList(ref string responseString)
        {
            string param = string.Empty;
            string action = "get_wab_applist";
            int ret = SEPluginAction(action, param, ref responseString);
            return ret == 0;
        }

        /// <summary>
        /// Forwards the raw event argument string as the set_wab_applist parameter; the native
        /// result is ignored.
        /// </summary>
        internal void SmartScenarioL1L2ChangeEventHandler(Event @event)
        {
            string param = @event.EventArgs;
            string response = string.Empty;
            string action = "set_wab_applist";
            SEPluginAction(action, param, ref response);
        }

        /// <summary>
        /// stype defaults to -1 when absent. Every value except 2 clears the auto-boost app list;
        /// for example, stype 1 or a missing stype sends clear_wab_applist, while stype 2 does
        /// nothing. A non-JSON argument makes JObject.Parse throw.
        /// </summary>
        internal void SmartScenarioAutoManualModeChangeEventHandler(Event @event)
        {
            var eventArgsObj = JObject.Parse(@event.EventArgs);
            int stype = -1;
            if (eventArgsObj.SelectToken("stype") != null)
            {
                stype = eventArgsObj.SelectToken("stype").Value<int>();
            }
            LogUtil.Logger.Info($"stype:{stype}");
            if (stype != 2)
            {
                string action = "clear_wab_applist";
                string param = string.Empty;
                string response = string.Empty;
                SEPluginAction(action, param, ref response);
            }
        }

        /// <summary>
        /// Splits a query-like string on '&amp;' and then on '='. Pieces without '=' are skipped,
        /// and for "k=v=w" only "k" -&gt; "v" is kept. Example: "buttonClicked=Switch&amp;x" yields
        /// {buttonClicked: Switch}. An empty input yields an empty dictionary, a repeated key makes
        /// Dictionary.Add throw, and the method returns true whenever it completes.
        /// </summary>
        public bool GetNotificationArgumentsDictionary(string Input, out Dictionary<string, string> dict1)
        {
            dict1 = new Dictionary<string, string>();
            string pairSeparator = "&";
            string valueSeparator = "=";
            string[] pairs = Input.Split(new string[] { pairSeparator }, StringSplitOptions.None);
            List<string> pairList = new List<string>(pairs);
            foreach (string pair in pairList)
            {
                string[] keyValue = pair.Split(new string[] { valueSeparator }, StringSplitOptions.None);
                if (keyValue.Length >= 2)
                {
                    dict1.Add(keyValue[0], keyValue[1]);
                }
            }
            return true;
        }

        /// <summary>
        /// Returns an empty string when the arguments contain no buttonClicked entry.
        /// </summary>
        public string GetbuttonClickedValue(string Input1)
        {
            string buttonValue = "";
            Dictionary<string, string> arguments;
            GetNotificationArgumentsDictionary(Input1, out arguments);
            string buttonKey = "buttonClicked";
            if (arguments.ContainsKey(buttonKey))
            {
                buttonValue = arguments[buttonKey];
            }
            return buttonValue;
        }

        /// <summary>
        /// Handles a toast button press. Both fields are optional and default to empty. The
        /// upper-cased notificationId must equal the current platform's toast id. Then Switch,
        /// Dismiss and Content map to the connect_best_ap parameters switch, hide_for_today and
        /// content; any other button is ignored.
        /// </summary>
        internal void MessagingNotificationEventHandle(Event @event)
        {
            LogUtil.Logger.Info("Enter MessagingNotificationEventHandle()...");
            var eventArgsObj = JObject.Parse(@event.EventArgs);
            string notificationId = "";
            if (eventArgsObj.SelectToken("notificationId") != null)
            {
                notificationId = eventArgsObj.SelectToken("notificationId").Value<string>();
            }
            string notificationArguments = "";
            if (eventArgsObj.SelectToken("notificationArguments") != null)
            {
                notificationArguments = eventArgsObj.SelectToken("notificationArguments").Value<string>();
            }
            string buttonClicked = GetbuttonClickedValue(notificationArguments);
            LogUtil.Logger.Info("MessagingNotificationEventHandle: notificationId = " + notificationId + ", buttonClicked = " + buttonClicked);

            // Works as a case-insensitive match because the stored toast ids are upper case.
            if (notificationId.ToUpper() == _ApSwitchPopupToastId)
            {
                if (buttonClicked == "Switch")
                {
                    string action = "connect_best_ap";
                    string param = "switch";
                    string response = string.Empty;
                    SEPluginAction(action, param, ref response);
                }
                else if (buttonClicked == "Dismiss")
                {
                    string action = "connect_best_ap";
                    string param = "hide_for_today";
                    string response = string.Empty;
                    SEPluginAction(action, param, ref response);
                }
                else if (buttonClicked == "Content")
                {
                    string action = "connect_best_ap";
                    string param = "content";
                    string response = string.Empty;
                    SEPluginAction(action, param, ref response);
                }
            }
        }

        /// <summary>
        /// Runs when the native library reports an event and relays the type/value pair to
        /// EventChanged subscribers. With no subscribers the null-conditional call does nothing.
        /// </summary>
        private static void DeleCallback_IMP(int type, int value)
        {
            EventChanged?.Invoke(type, value);
        }

        /// <summary>
        /// Relays native log text to EventLogChanged subscribers, if there are any.
        /// </summary>
        private static void DeleLogCallback_IMP(string wlog)
        {
            EventLogChanged?.Invoke(wlog);
        }

        /// <summary>
        /// Only writes a log line; neither parameter is read.
        /// </summary>
        private static void TheCallBackImp(IntPtr msgData, int len)
        {
            LogUtil.Logger.Info("TheCallBackImp");
        }

        //check Evritra wifi signature
        public bool _bIsSigned = false;
        //version info
        private static string version;
        // Wifi Network Availability
        public bool _isNetCardExist = true;

        /// <summary>
        /// Static events fed by the native callbacks registered in Initialize. They are shared
        /// across the process, not tied to the instance.
        /// </summary>
        public static event DeleCallback EventChanged = null;
        public static event DeleLogCallback EventLogChanged = null;
        /// <summary>
        /// whether wifi auto repair initialized
        /// </summary>
        private bool _isInited = false;
        /// <summary>
        /// Private constructor, reached only through the Lazy singleton. If the plugin DLL fails the
        /// signature check, it returns early without initialising. _isInited then stays false and
        /// no native callbacks are registered, although the version is also left unset.
        /// </summary>
        private SmartWirelessAgent()
        {
            // check Evritra wifi signature
            string path = AddinCVMgr.Instance.getFullPath(Environment.Is64BitProcess ? NativeDllName64 : NativeDllName86);
            // The signature check happens before any native call. When it fails, Initialize never
            // runs, so no callbacks are registered and the native plugin is never initialised.
            _bIsSigned = AddinCVMgr.Instance.IfSignedwithEvritraCertificateValidation(path);
            if (_bIsSigned == false)
            {
                return;
            }

            Assembly currentAssembly;
            currentAssembly = Assembly.GetExecutingAssembly();
            if (currentAssembly != null)
            {
                version = currentAssembly.GetName().Version?.ToString() ?? "1.0.0.0";
            }
            else
            {
                version = "1.0.0.0";
            }
            LogUtil.Logger.Info("SmartDisplayAddin version:" + version);

            Initialize();
        }
        /// <summary>
        /// CreateSubKey opens the key or creates it under HKLM, then stores the state as an int.
        /// Any exception, such as missing write access, is logged and swallowed, so SetAutoRepair
        /// carries on to the native call.
        /// </summary>
        private void UpdateReg(int state)
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(SmartGestureRegPath))
                {
                    if (rk != null)
                    {
                        rk.SetValue(StatusKey, state);
                        rk.Close();
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info("update reg failed:" + e.Message);
            }
        }

        /// <summary>
        /// Creates a fresh TelemetryLogger per call and sends a one-entry dictionary of strKey
        /// -&gt; nValue under the event name strType. Exceptions are logged as errors and not
        /// rethrown. It is called from the big_data callback.
        /// </summary>
        public static void ReportBigData(string strType, string strKey, int nValue)
        {
            string reporter = strType;
            Dictionary<string, int> data = new Dictionary<string, int>();
            data.Add(strKey, nValue);
            try
            {
                TelemetryLogger TL = new TelemetryLogger("SmartDisplayAddin", version, "TELEMETRY_APP_ID_PLACEHOLDER");
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info($"TelemetryLoggerReport: {reporter}, {data}");
                    TL.LogEvent(reporter, data);
                }
            }
            catch (Exception e)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error($"TelemetryLoggerReport exception: {e}");
            }
        }

        /// <summary>
        /// Asks the WiFiSecurity contract for its settings over RPC. The reply's payload is a JSON
        /// string holding a SettingList array, and the method counts the entries whose key/value
        /// match the six expected conditions. Reaching six enables the switch. JSON parse errors
        /// are not caught here, so in Initialize they abort the rest of the background task.
        /// </summary>
        private bool GetWifiSwitchStateFromWifiSecure()
        {
            bool ret = false;
            RpcClient rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            Request req = new Request();
            req.Contract = "SystemManagement.WiFiSecurity";
            req.Command = "Get-State";
            req.Payload = "{\"SettingList\":[{\"key\":\"AppPfn\",\"value\":\"E046963F.EvritraCompanion_k1h2ywk1493x8\"},{\"key\": \"ResponseDuration\",\"value\": \"00:00:00\"}]}";

            LogUtil.Logger.Info("before ask WifiSecure rpcClient.MakeRequest(" + req.ToJson() + ")");
            string resp = rpcClient.MakeRequest(req.ToJson());
            LogUtil.Logger.Info($"After Send Contract: {req.Contract}, Command: {req.Command}, Payload: {req.Payload},response:{resp}");

            var responsejobj = JObject.Parse(resp);
            if (responsejobj != null && responsejobj["payload"] != null && responsejobj["payload"].Type == JTokenType.String)
            {
                string retval = responsejobj["payload"].ToString();

                var retObj = JObject.Parse(retval);
                if (retObj != null && retObj["SettingList"] != null && retObj["SettingList"].Type == JTokenType.Array)
                {
                    JArray ja = (JArray)retObj["SettingList"];

                    int count = 0;
                    // Each array element is cast to JObject, so a non-object element throws
                    // InvalidCastException.
                    foreach (JObject joInner in ja)
                    {
                        if (joInner["key"] != null && joInner["value"] != null)
                        {
                            string key = joInner["key"].ToString();
                            string val = joInner["value"].ToString();
                            // && binds tighter than ||, so each clause is one key with its
                            // required value. Counting is per entry: a matching key listed twice
                            // adds 2.
                            if (key == "UserPreference" && val == "true" || key == "SystemPolicy" && val == "true" ||
                            key == "IsSupported" && val == "true" || key == "IsEnabled" && val == "true" ||
                            key == "RequireLocationPermission" && val == "false" || key == "SmartSwitch" && val == "true")
                            {
                                count++;
                            }

                        }
                    }

                    // Registry.GetValue returns null when the key or the value is missing, so the
                    // flag only counts when it is present and reads exactly "1".
                    object debugFlag = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\VantageService\AddinData\SmartWirelessAddin\SmartWireless", "ForceEnableWifiSwitch", null);
                    if (debugFlag != null && debugFlag.ToString().Equals("1"))
                    {
                        LogUtil.Logger.Info("WifiSwitch Debug flag is On.");
                        count++;
                    }
                    LogUtil.Logger.Info($"WifiSecure response match {count} conditions.");
                    // Example: five matching settings plus the debug flag give 6, which is true;
                    // five settings without the flag give 5, which is false.
                    if (count >= 6)
                    {
                        ret = true;
                    }
                }
            }

            // Pushes the result through SetWifiSwitchStatus, which reports to the status manager
            // and sends set_ap. Initialize then reports the same feature again from the return
            // value.
            GetInstance().SetWifiSwitchStatus(ret);
            return ret;
        }

        /// <summary>
        /// Raises the toast through a Trigger-Message RPC. repLen is the native buffer's character
        /// limit, so the dialog id is returned only when it is strictly shorter. For example, a
        /// 32-character id with repLen 32 yields an empty dlgId, yet the method still returns true.
        /// </summary>
        private static bool ShowToastPopupWnd(string sID, string sSSID, out string dlgId, int repLen)
        {
            string appealId = "";
            bool retVal = false;

            RpcClient rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            Request req = new Request();
            req.Contract = "SystemManagement.Messaging";
            req.Command = "Trigger-Message";
            req.Payload = GenerateTriggerMessagePayload(sID, sSSID);

            LogUtil.Logger.Info("before exec rpcClient.MakeRequest(" + req.ToJson() + ")");
            string resp = rpcClient.MakeRequest(req.ToJson());
            LogUtil.Logger.Info($"After Send Contract: {req.Contract}, Command: {req.Command}, Payload: {req.Payload},response:{resp}");

            // Consumer vantage: 2:36:53 PM: Response is: {"timestamp":"2020-09-16T06:36:53.8295221Z","duration":null,"payload":"{\"toastDialogId\":\"c2608931a75649bab8e085406fa76b43\",\"result\":\"Success\"}"}
            // {"toastDialogId":"c2608931a75649bab8e085406fa76b43","result":"Success"}
            // Baiying          11:55:04 PM: Response is: {"timestamp":"2020-10-17T15:55:05.8834475Z","duration":null,"payload":"{\"toastDialogId\":\"f1bb61fbaa774f7c9b17d921609b71bd\",\"result\":\"Success\"}"}
            // {"toastDialogId":"f1bb61fbaa774f7c9b17d921609b71bd","result":"Success"}

            // 1. Parse json with JContainer.Parse(result string)
            // 2. SelectToken("payload", false); get JToken(string json type)
            // 3. Cast to string type and parse to JContainer once more
            // 5. SelectToken("result", false); get JToken(string json type)
            // 6. Cast to string type and check "Success" or "False"
            // 7. SelectToken("toastDialogId", false); get JToken(string json type)
            // 8. Cast to string type and get value
            retVal = ParseContractReturnJsonStr(resp, out appealId);

            // dlgId is an out parameter, so both branches must assign it; failure or an oversized
            // id gives string.Empty.
            if (retVal && appealId.Length < repLen)
            {
                dlgId = appealId;
            }
            else
            {
                dlgId = string.Empty;
            }

            return retVal;
        }

        /// <summary>
        /// Copies the payload of the Get-WlanBSSList RPC reply into response, or leaves response
        /// unchanged when there is no payload. The method returns true in every case where it
        /// completes. JObject.Parse throws on a non-JSON reply, and that exception is not caught
        /// here.
        /// </summary>
        private static bool GetWifiScanResultFromCoreService(ref string response)
        {
            RpcClient rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            Request req = new Request();
            req.Contract = "System.Utilities.CoreWlan";
            req.Command = "Get-WlanBSSList";
            req.Payload = "";

            LogUtil.Logger.Info("before exec rpcClient.MakeRequest(" + req.ToJson() + ")");
            string resp = rpcClient.MakeRequest(req.ToJson());
            LogUtil.Logger.Info($"After Send Contract: {req.Contract}, Command: {req.Command}, Payload: {req.Payload},response:{resp}");
            // sample response (including payload):
            // Key                      Value
            // -----------              ------------------------------------------
            // linkQuality              44
            // AddinModuleID            F3001
            // security                 0
            // connected                0
            // ssid                     MW75_2.4G_650
            // encryption               0
            // inRange                  1
            // channel                  8
            // rssi                     -82
            // bssid                    {80FF8CAA-AE10-4C0D-139E-AAFCFAB3E61C}

            var responsejobj = JObject.Parse(resp);
            // The payload token is converted with ToString, so a string payload is passed through
            // as its text.
            if (responsejobj != null && responsejobj["payload"] != null)
            {
                response = responsejobj["payload"].ToString();
            }
            return true;
        }

        /// <summary>
        /// Builds {"id":..., "associatedApp":...,
        /// "resources":[{"key":"%_WIFI_NAME_%","value":ssid}], "canPopupAtSameTime":true}. The SSID
        /// reaches the toast only as the replacement value for that resource key, after
        /// FnSeCallback_IMP has passed it through ReplaceDollar.
        /// </summary>
        private static string GenerateTriggerMessagePayload(string sDlgId, string sSSID)
        {
            JArray jaResources = new JArray();
            JObject joResources1 = new JObject();
            joResources1["key"] = "%_WIFI_NAME_%";
            joResources1["value"] = sSSID;
            jaResources.Add(joResources1);

            JObject joPayload = new JObject();
            joPayload["id"] = sDlgId;
            joPayload["associatedApp"] = _AssociatedApp;
            joPayload["resources"] = jaResources;
            joPayload["canPopupAtSameTime"] = true;
            string resultStr = joPayload.ToString();

            return resultStr;
        }

        // Return: true, Success. false, failed.
        private static bool DismissToastPopupWndByDlgId(string sId)
        {
            // Sends Dismiss-Message for the given dialog id. Success uses the same rule as showing
            // a toast, an inner result of "Success"; any dialog id in the reply is discarded.
            RpcClient rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            Request req = new Request();
            req.Contract = "SystemManagement.Messaging";
            req.Command = "Dismiss-Message";
            req.Payload = GenerateDismissMessagePayload(sId);

            LogUtil.Logger.Info("[DismissToastPopupWndByDlgId] before exec rpcClient.MakeRequest(" + req.ToJson() + ")");
            string resp = rpcClient.MakeRequest(req.ToJson());
            LogUtil.Logger.Info($"[DismissToastPopupWndByDlgId] After Send Contract: {req.Contract}, Command: {req.Command}, Payload: {req.Payload},response:{resp}");

            string appealId = "";
            bool retVal = ParseContractReturnJsonStr(resp, out appealId);
            return retVal;
        }

        /// <summary>
        /// Produces {"toastDialogId":"&lt;id&gt;"} as the Dismiss-Message payload.
        /// </summary>
        private static string GenerateDismissMessagePayload(string sDlgId)
        {
            JObject joPayload = new JObject();
            joPayload["toastDialogId"] = sDlgId;
            string resultStr = joPayload.ToString();
            return resultStr;
        }

        // This is generic funciton that parse this kind of json str response
        // e.g., Consumer vantage: 2:36:53 PM: Response is: {"timestamp":"2020-09-16T06:36:53.8295221Z","duration":null,"payload":"{\"toastDialogId\":\"c2608931a75649bab8e085406fa76b43\",\"result\":\"Success\"}"}
        // e.g., Baiying          11:55:04 PM: Response is: {"timestamp":"2020-10-17T15:55:05.8834475Z","duration":null,"payload":"{\"toastDialogId\":\"f1bb61fbaa774f7c9b17d921609b71bd\",\"result\":\"Success\"}"}
        private static bool ParseContractReturnJsonStr(string response, out string dlgId) // response: json response
        {
            // The payload is JSON encoded inside a string, so it is parsed twice. The method
            // returns true only when the inner result equals "Success". dlgId stays "" unless that
            // holds and toastDialogId is present. Every parse or cast error is caught and logged,
            // giving false.
            dlgId = "";
            bool retVal = false;

            try
            {
                // 1. Parse json with JContainer.Parse(result string)
                var responsejobj = JObject.Parse(response);
                if (responsejobj != null)
                {
                    // 2. SelectToken("payload", false); get JToken(string json type)
                    if (responsejobj["payload"] != null)
                    {
                        // 3. Cast to string type and parse to JContainer once more
                        string strInnerJson = responsejobj["payload"].ToString();
                        // Throws, and so falls into the catch, when the payload text is not a JSON
                        // object, for example a null payload rendered as an empty string.
                        var payloadInnerJson = JObject.Parse(strInnerJson);
                        if (payloadInnerJson != null)
                        {
                            // 5. SelectToken("result", false); get JToken(string json type)
                            JToken jtResult = payloadInnerJson.SelectToken("result", false);
                            if (jtResult != null)
                            {
                                // 6. Cast to string type and check "Success" or "False"
                                string strResult = (string)jtResult;
                                // The comparison is case-sensitive; any other result text, or a
                                // missing result, leaves retVal false.
                                if (strResult == "Success")
                                {
                                    retVal = true;
                                    // 7. SelectToken("toastDialogId", false); get JToken(string json type)
                                    JToken jtDlgId = payloadInnerJson.SelectToken("toastDialogId");
                                    if (jtDlgId != null)
                                    {
                                        // 8. Cast to string type and get value
                                        dlgId = (string)jtDlgId;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Info("An error occurred while parsing JSON:(" + ex.Message + ")");
            }

            return retVal;
        }

        /// <summary>
        /// Doubles every dollar sign; for example, "a$b" becomes "a$$b" and "$$" becomes "$$$$".
        /// Null or empty input is returned unchanged.
        /// </summary>
        private static string ReplaceDollar(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input; // 空字符串或 null 直接返回原始值

            // 替换逻辑：将 $ 替换为 $$
            return input.Replace("$", "$$");
        }

        // Addin contract callback function
        private static int FnSeCallback_IMP(string strmodule, string action, string data, ref string response, int repLen)
        {
            // Entry point for native requests, dispatched on the action string. It returns 0 when
            // bRetVal ends true and -1 otherwise, including for unknown actions. Only ap_switch
            // and ask_wifidata write to response; its length limit is enforced only in the
            // ap_switch path.
            Evritra.VantageService.Utilities.LogUtil.Logger.Info($"FnSeCallback_IMP, strmodule: {strmodule}, action: {action}, data: {data}, repLen: {repLen}");

            bool bRetVal = false;

            // data carries the SSID text to show, with dollar signs doubled before use. response
            // receives the dialog id, or an empty string on failure, so native code can close this
            // toast later.
            if (action.Equals("ap_switch")) // AP引导界面
            {
                string displaydata = ReplaceDollar(data);
                string dlgId = string.Empty;
                bRetVal = ShowToastPopupWnd(_ApSwitchPopupToastId, displaydata, out dlgId, repLen);
                response = dlgId;
            }
            else if (action.Equals("close_toast")) // 关闭AP引导界面
            {
                // data is the dialog id from an earlier ap_switch response.
                string strDlgId = data;
                bRetVal = DismissToastPopupWndByDlgId(strDlgId);
            }
            else if (action.Equals("ask_wifidata")) // Wifi扫描列表
            {
                // response receives the BSS list payload from the core service.
                bRetVal = GetWifiScanResultFromCoreService(ref response);
            }
            else if (action.Equals("cancel_resident")) // 取消在resident里的注册
            {
                // Now just change wifisecure entry status
                AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.Wireless, AddinRequest.OFF);
                // Reports every wireless-related feature as OFF, including TrafficShaper, which no
                // other method shown here touches.
                AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.WirelessSwitch, AddinRequest.OFF);
                AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.WirelessBoost, AddinRequest.OFF);
                AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.TrafficShaper, AddinRequest.OFF);
            }
            else if (action.Equals("big_data")) // big data
            {
                // Expects {"type":...,"key":...,"value":<int>}, which maps to a telemetry event
                // name, a key and a value for ReportBigData. Parse failures are not caught here.
                var dataObj = JObject.Parse(data);
                if (dataObj != null)
                {
                    string type = (string)dataObj["type"];
                    string key = (string)dataObj["key"];
                    int val = (int)dataObj["value"];

                    ReportBigData(type, key, val);
                    bRetVal = true;
                }
                else
                {
                    bRetVal = false;
                }
            }

            // Everything was done successfully
            if (bRetVal)
            {
                return 0; // return "0", otherwise the value in the Paylaod field cannot be obtained correctly.
            }

            return -1;
        }

        /// <summary>
        /// Must run after the signature check. Delegates are stored in static fields before their
        /// pointers are handed to native code. The log callback is registered before the event
        /// callback, and then se_plugin_init receives ADDINID with FnSeCallback_IMP. Platform
        /// detection then sets the toast id and associated app before any toast can be raised.
        /// Status sync runs on a background task so the constructor returns without waiting for it.
        /// Registration return values are not checked.
        /// </summary>
        private void Initialize()
        {
            deleCallbackHand = DeleCallback_IMP;
            // KeepAlive only guarantees reachability up to this call; the static field is what
            // keeps the delegate alive afterwards.
            GC.KeepAlive(deleCallbackHand);

            deleLogCallbackHand = DeleLogCallback_IMP;
            GC.KeepAlive(deleLogCallbackHand);
            SWRegisterLogCallback(deleLogCallbackHand);
            SWRegisterCallback(deleCallbackHand);

            fnsecallback = FnSeCallback_IMP;
            GC.KeepAlive(fnsecallback);
            // From here on, native code may call FnSeCallback_IMP at any time, possibly before the
            // platform constants below are set.
            SEPluginInit(ADDINID, fnsecallback);
            LogUtil.Logger.Info("callback register ok.");

            // Judge the platform
            if (FilterAble.EvaluateFilter(filterConsumerVantage))
            {
                // The first filter wins. If neither matches, both values become empty, so toasts
                // are raised with an empty id and app and no button press matches a known toast.
                LogUtil.Logger.Info("Running environment: Consumer Vantage");
                _ApSwitchPopupToastId = ApSwitchPopupToastIdConsumerVantage;
                _AssociatedApp = AssociatedAppConsumerVantage;
            }
            else if (FilterAble.EvaluateFilter(filterBaiying))
            {
                LogUtil.Logger.Info("Running environment: Baiying");
                _ApSwitchPopupToastId = ApSwitchPopupToastIdBaiying;
                _AssociatedApp = AssociatedAppBaiying;
            }
            else
            {
                LogUtil.Logger.Info("Running environment: Unkown");
                _ApSwitchPopupToastId = "";
                _AssociatedApp = "";
            }

            // Runs the sync steps in order: repair, wireless switch, boost, event init, then
            // _isInited. An exception at any step skips the rest, is logged, and leaves _isInited
            // false.
            Task.Run(
                () =>
                {
                    try
                    {
                        // Waits 100 ms before querying repair status.
                        Thread.Sleep(100);
                        int repair = 0;
                        int count = 0;
                        GetRepairStatus(ref repair, ref count);
                        // SetAutoRepair(1) already reports ON before its native call. The report
                        // after it overrides that with the native outcome; for example, a set_wl
                        // return of 0 ends with Wireless reported OFF.
                        if (repair == 1)
                        {
                            if (SetAutoRepair(1))
                            {
                                AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.Wireless, AddinRequest.ON);
                            }
                            else
                            {
                                AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.Wireless, AddinRequest.OFF);
                            }
                        }
                        else
                        {
                            // Just inform wifisecure that Wifi Auto Repair feature is off
                            AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.Wireless, AddinRequest.OFF);
                            // When repair is not 1, no native call is made and only the status
                            // manager is told OFF.
                            LogUtil.Logger.Info("dispose keep alive.");
                        }

                        #region update Wifi switch功能状态
                        // according to the requirements of 5G Wifi switch
                        if (GetWifiSwitchStateFromWifiSecure())
                        {
                            // Inform wifisecure, Vantage 5G Wifi switch功能状态为开启
                            AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.WirelessSwitch, AddinRequest.ON);
                        }
                        else
                        {
                            // Inform wifisecure, Vantage 5G Wifi switch功能状态为关闭
                            AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.WirelessSwitch, AddinRequest.OFF);
                        }
                        #endregion

                        #region update WifiStable Boost状态
                        // according to the requirements of WifiStable Boost
                        if (GetWifiBoostStatus())
                        {
                            // Inform wifisecure, Vantage WifiStable Boost功能状态为开启
                            AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.WirelessBoost, AddinRequest.ON);
                        }
                        else
                        {
                            // Inform wifisecure, Vantage WifiStable Boost功能状态为关闭
                            AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.WirelessBoost, AddinRequest.OFF);
                        }
                        #endregion

                        // Runs only after all three feature states have synced without an
                        // exception.
                        SmartWirelessResponder.InitEvent();
                        // Logs the AutoRun value read from the registry by GetStats.
                        LogUtil.Logger.Info($"Initialize {GetStats()}");
                        _isInited = true;
                    }
                    catch (Exception e)
                    {
                        LogUtil.Logger.Info("err " + e.Message);
                    }
                }
            );
        }

        /// <summary>
        /// Reads AutoRun from the HKLM key. It returns 0 when the key or value is missing. A value
        /// of another type makes the cast throw, which is logged as an error and also returns 0.
        /// </summary>
        private int GetStats()
        {
            int val = 0;
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(SmartGestureRegPath))
                {
                    if (rk != null)
                    {
                        val = (int)rk.GetValue(StatusKey, val);
                        rk.Close();
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("get reg value failed:" + e.Message);
            }
            return val;
        }

        /// <summary>
        /// Returns "true" without doing anything on devices lacking the System.Profile.Gaming tag.
        /// Otherwise it records the capability, locates and trust-checks the manifest, builds the
        /// executable path from the manifest version, and launches it through the native StartExe.
        /// On success it returns that full path rather than "true". Each early exit returns a short
        /// status text, and any exception returns its message.
        /// </summary>
        public string StartSEGameTool()
        {
            // Checks for the System.Profile.Gaming tag in the device tags; when it is absent, the
            // method returns "true" below with no further action.
            bool supportSEGameTool = DeviceInformation.Device.Tag.DeviceTags.ContainsKey("System.Profile.Gaming");

            string result = "true";
            if (!supportSEGameTool)
            {
                return result;
            }

            try
            {
                // Anything but 1, including -1 from a WMI failure, writes ability 0 and stops.
                int abilInfo = GetBOIS();
                if (abilInfo != 1)
                {
                    SetGameToolAbility(0);
                    return "ability != 1";
                }

                // The ability value is written before any file check, so it stays 1 even if the
                // later steps fail.
                SetGameToolAbility(1);

                //Get commonApplicationData
                string Addin_Path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Evritra\Vantage\Addins\SmartColorAddin\";

                // Get specific system path
                string manifest_path = Addin_Path + "AddinManifest.xml";

                // Verify conditions
                if (!File.Exists(manifest_path))
                {
                    return "path = null";
                }

                //verify AddinManifest.xml
                var xmlVerifier = new XMLFileValidator();
                // Uses XMLFileValidator to get the manifest's trust status; a NotTrusted result
                // returns without reading the file.
                var status = xmlVerifier.GetTrustStatus(manifest_path);
                if (status == TrustStatus.NotTrusted)
                {
                    LogUtil.Logger.Info("AddinManifest.xml Not Signed");
                    return "AddinManifest.xml not signed";
                }
                LogUtil.Logger.Info("AddinManifest.xml Signed");

                XmlDocument doc = new XmlDocument();
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.IgnoreComments = true;

                using (XmlReader reader = XmlReader.Create(manifest_path, settings))
                {
                    doc.Load(reader);
                    // ChildNodes holds only top-level nodes; comments are skipped by the reader
                    // settings and the XML declaration by the element test. The version read is
                    // therefore the root element's attribute.
                    foreach (XmlNode node in doc.ChildNodes)
                    {
                        if (!(node is XmlElement))
                            continue;
                        XmlElement xe = (XmlElement)node;
                        // This local version shadows the static version field used for telemetry.
                        string version = xe.GetAttribute("version");
                        if (!string.IsNullOrEmpty(version))
                        {
                            // Combine folder name
                            result = Addin_Path + version + @"\x64\SEGameTool.exe";
                        }
                    }
                }

                // Find SEGameTool.exe
                if (!File.Exists(result))
                {
                    return "strb = null";
                }

                // StartExe is imported from the x64 DLL only, and its return value is not checked.
                StartExe(result);
            }
            catch (Exception e)
            {
                result = e.Message;
            }
            return result;
        }

        /// <summary>
        /// Returns 1 as soon as a WMI row whose IDs equal either hex-parsed constant has Capability
        /// 1. It returns 0 when matching rows have other values or no row matches, and -1 on any
        /// exception, including a non-numeric field.
        /// </summary>
        private int GetBOIS()
        {
            int abilInfo = 0;
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM EVRITRA_CAPABILITY_DATA_00");
                ManagementObjectCollection reslist = searcher.Get();

                foreach (ManagementObject obj in reslist)
                {
                    // IDs and Capability are read through ToString and int.Parse, so a missing or
                    // non-numeric field throws and the catch turns it into -1.
                    int id = int.Parse(obj["IDs"].ToString());
                    if (id == Convert.ToInt32("00140000", 16) || id == Convert.ToInt32("00130000", 16))
                    {
                        int val = int.Parse(obj["Capability"].ToString());
                        if (val == 1)
                        {
                            abilInfo = 1;
                            return abilInfo;
                        }
                        else
                        {
                            abilInfo = 0;
                        }
                    }
                }
            }

            catch
            {
                abilInfo = -1;
            }

            return abilInfo;
        }

        /// <summary>
        /// Writes the ability value under HKCU and returns "true", "key == null" or an exception
        /// message. StartSEGameTool ignores that result.
        /// </summary>
        private string SetGameToolAbility(int value)
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(ConfigPath))
                {
                    if (rk != null)
                    {
                        rk.SetValue(Ability, value);
                        rk.Close();
                    }
                    else
                    {
                        return "key == null";
                    }
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
            return "true";
        }

        /// <summary>
        /// HKCU key holding the GameTool ability value that SetGameToolAbility writes.
        /// </summary>
        private const string ConfigPath = @"SOFTWARE\Evritra\VantageService\AddinData\SmartColorAddin\GameTool";
        private const string Ability = "ability";

        /// <summary>
        /// Only stores the flag, which starts as true; no native or registry state changes.
        /// </summary>
        public void SetNetCardStatus(Boolean status)
        {
            _isNetCardExist = status;
        }

        /// <summary>
        /// Returns the flag last stored by SetNetCardStatus, or true if it was never set.
        /// </summary>
        public Boolean GetNetCardStatus()
        {
            return _isNetCardExist;
        }

    }

}
