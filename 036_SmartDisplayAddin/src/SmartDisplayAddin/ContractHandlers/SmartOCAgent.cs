/*
 * Wraps a signed native GPU overclocking plugin behind a lazily created singleton. The private
 * constructor checks the plugin's signature, and only when that check passes does it load the
 * plugin, register a log callback, start the plugin, cache its ability in GpuAbility and hook
 * RecMessage for inbound messages. The public methods each look up a named export by delegate type
 * on every call and invoke it, passing results straight back. Inbound messages arrive at
 * FNSECallBack as three UTF-8 C strings and are routed by module id either to WriteLog or to the
 * asynchronous event path. That event path both fires a custom event and switches the overclock
 * feature's add-in status.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SmartDisplayAddin.ContractHandlers.AddinMgr;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using EvritraLog = Evritra.VantageService.Utilities.LogUtil.Logger;

namespace SmartDisplayAddin.ContractHandlers
{
    public partial class SmartOCAgent
    {

        private const string NativeDllName64 = @"x64\SEGPUOCPlugin.dll";
        /// <summary>
        /// Shared by every caller and written only by Initialize from the plugin's GetAbility
        /// export, so it stays 0 whenever the signature check fails and Initialize never runs.
        /// </summary>
        public static int GpuAbility = 0;
        /// <summary>
        /// Cdecl so native code can call it directly; the raw pointer and length are forwarded
        /// untouched to EventChanged by DeleCallback_IMP.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void DeleCallback(IntPtr data,int len);
        /// <summary>
        /// Raised only through DeleCallback_IMP; the null-conditional call there makes raising it a
        /// no-op until something subscribes.
        /// </summary>
        public static event DeleCallback EventChanged = null;
        public delegate void Del_SWRegisterCallback(DeleCallback callback);


        /// <summary>
        /// Native code calls this with a plain string per log line, which DeleLogCallback_IMP hands
        /// to EventLogChanged subscribers.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void DeleLogCallback(string log);
        public delegate int DelSWRegisterLogCallback(DeleLogCallback callback);
        public static event DeleLogCallback EventLogChanged = null;
        /// <summary>
        /// Kept in a static field so the delegate passed to native code stays reachable for the
        /// process lifetime; if it were collected, the plugin would be left calling a freed thunk.
        /// </summary>
        private static DeleLogCallback deleLogCallbackHand;

        /// <summary>
        /// These delegate shapes have to match the native exports looked up by name through
        /// _dll.Invoke, since the arguments are marshaled according to them.
        /// </summary>
        public delegate int Del_GetAbility();
        public delegate int Del_GetAbilityLinkageMode(int nModeType);
        public delegate bool Del_IsXPowerMachine();
        public delegate void Del_OCStatucChange();
        public delegate int Del_GetPowerMode();
        public delegate int Del_GetIsSMBMachine();
        public delegate void Del_InitPlugin();
        public delegate int Del_TurnOnGPUOC();

        /// <summary>
        /// Every ref argument is filled in by the plugin, so callers pass variables in and read
        /// them after the call returns.
        /// </summary>
        public delegate void Del_GetOCParam(ref int gpuOCValue,
        ref int gpuBaseFre,
        ref int gpuDefualtValue,
        ref int gpuMaxOCValue,
        ref int vramOCValue,
        ref int vramBaseFre,
        ref int vramDefualtValue,
        ref int vramMaxOCValue);

        public delegate void Del_GetOCParamEx(int nModeType, ref int gpuOCValue,
        ref int gpuBaseFre,
        ref int gpuDefualtValue,
        ref int gpuMaxOCValue,
        ref int vramOCValue,
        ref int vramBaseFre,
        ref int vramDefualtValue,
        ref int vramMaxOCValue);

        public delegate void Del_SetOCState(int mode,
         int gpuOcValue,
         int vramOcValue);

        public delegate int Del_SetOCStateEx( int nModeType, int mode,
         int gpuOcValue,
         int vramOcValue);

        public delegate int Del_GetOCState();
        public delegate int Del_GetOCStateEx(int nModeType);
        public delegate int Del_GetITSMode();
        public delegate int Del_ITSModeChanged(int nSendAsynEventNocondition);

        private enum GPUOCSwitchValue //GPU OC switch button click status
        {
            E_CLOSE_NORMAL = 1,             //From ON to OFF
            E_OPEN_NORMAL = 2,              //From OFF to ON
            E_DISABLE_DC = 3,               //DC Disable no longer refresh ui
            E_DISABLE_BSM = 4,              //BSM Disable
            E_SHOW_TIPS_ITM = 5,            //!<Thermal Protection mode.
            E_OPEN_OC_DISABLE_DC = 6,       //Turn on overclockingF1003 disable in DC.
            E_OPEN_OC_ENABLE_AC = 7,        //Turn on overclocking F1003 when connecting power supply, automatically switch AC mode and open F1003.
            E_CLOSE_OC_IGPU = 8,           //!< automatically close F1003 when IGPU's GPU OC is turned off.
            /// <summary>
            /// Has no explicit value, so it takes 9, one past E_CLOSE_OC_IGPU.
            /// </summary>
            E_BTN_NULL,                     //Hide btn
        };
        /// <summary>
        /// Module, action and data arrive as NUL-terminated byte strings, and the reply is written
        /// through response, bounded by repLen.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate int _fnsecallback(byte* strmodule, byte* action, byte* data, byte** response, int repLen);

        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe execution and publication, so the constructor, and
        /// therefore plugin loading, runs at most once even under concurrent first calls.
        /// </summary>
        private static readonly Lazy<SmartOCAgent> _instance = 
            new Lazy<SmartOCAgent>(() => new SmartOCAgent());

        /// <summary>
        /// Set once in the constructor and read by GetAbility, TurnOnGPUOC and
        /// GetAbilityLinkageMode, which return 0 while it is false.
        /// </summary>
        public bool _bIsSigned = false;


        /// <summary>
        /// Created only in Initialize after a passing signature check and left null otherwise.
        /// </summary>
        private DllInvoke _dll = null;
        private SmartOCAgent()
        {
            string ocPlugin = AddinCVMgr.Instance.getFullPath(NativeDllName64);
            _bIsSigned = AddinCVMgr.Instance.IfSignedwithEvritraCertificateValidation(ocPlugin);
            if (!_bIsSigned)
            {
                // Returning here skips plugin loading and message hookup, so GpuAbility stays 0
                // and the gated methods report 0.
                return;
            }

            Initialize();
            // Hooked only after Initialize has loaded and started the plugin.
            RegisterSEMessage(RecMessage);

        }

        public static SmartOCAgent GetInstance()
        {
            return _instance.Value;
        }
        //Get current machine whether support overclock.
        public int GetAbility()
        {
            if (!_bIsSigned)
            {
                EvritraLog.Info("[GpuOC][SmartOCAgent.GetAbility] dll is not signed, return 0");
                return 0;
            }

            // The export is looked up again on every call, and its value is passed back unchanged
            // after logging.
            var del_func = (Del_GetAbility)_dll.Invoke("GetAbility", typeof(Del_GetAbility));
            int ability = del_func();
            EvritraLog.Info($"[GpuOC][SmartOCAgent.GetAbility] dll return ability = {ability}");
            return ability;
        }

        public int TurnOnGPUOC()
        {
            if (!_bIsSigned)
            {
                EvritraLog.Info("[GpuOC][SmartOCAgent.TurnOnGPUOC] dll is not signed, return 0");
                return 0;
            }

            var del_func = (Del_TurnOnGPUOC)_dll.Invoke("TurnOnGPUOC", typeof(Del_TurnOnGPUOC));
            // Returns -1 when the export cannot be found, which keeps that case apart from the 0
            // returned when the plugin is unsigned.
            if (del_func == null)
            {
                EvritraLog.Info("[GpuOC][SmartOCAgent.TurnOnGPUOC] turnongpuoc == null, return -1");
                return -1;
            }

            int ability = del_func();
            EvritraLog.Info($"[GpuOC][SmartOCAgent.TurnOnGPUOC] dll return ability = {ability}");
            return ability;
        }

        public int GetAbilityLinkageMode(int nModeType)
        {
            if (!_bIsSigned)
            {
                EvritraLog.Info($"[GpuOC][SmartOCAgent.GetAbilityLinkageMode] dll is not signed, mode = {nModeType}, return 0");
                return 0;
            }

            // nModeType goes to the plugin as-is, and the same value appears in both log lines so
            // results can be matched to modes.
            var del_func = (Del_GetAbilityLinkageMode)_dll.Invoke("GetAbilityLinkageMode", typeof(Del_GetAbilityLinkageMode));
            int ability = del_func(nModeType);
            EvritraLog.Info($"[GpuOC][SmartOCAgent.GetAbilityLinkageMode] mode = {nModeType}, result = {ability}");

            return ability;
        }

        //Get whether is IGPU machine.
        public bool IsXPowerMachine()
        {
            var del_func = (Del_IsXPowerMachine)_dll.Invoke("IsXPowerMachine", typeof(Del_IsXPowerMachine));
            return del_func();
        }
        /// <summary>
        /// OC state changed, Send Event to Geek
        /// </summary>
        public void OCStatucChange()
        {
            var del_func = (Del_OCStatucChange)_dll.Invoke("OCStatucChange", typeof(Del_OCStatucChange));
            del_func();
        }

        public int GetITSMode()
        {
            var del_func = (Del_GetITSMode)_dll.Invoke("GetITSMode", typeof(Del_GetITSMode));
            return del_func();
        }

        public int ITSModeChanged(int nSendAsynEventNocondition)
        {
            var del_func = (Del_ITSModeChanged)_dll.Invoke("ITSModeChanged", typeof(Del_ITSModeChanged));
            // A missing export yields 0 and a log line instead of an exception; the existing
            // remark ties the null case to IGPU devices.
            if (del_func != null)
            {
                return del_func(nSendAsynEventNocondition);
            }
            else  //IGPU device return null
            {
                EvritraLog.Info("[GpuOC][SmartOCAgent.ITSModeChanged] fITSModeChanged is nullptr.");
                return 0;
            }
        }

        public int GetPowerMode()
        {
            var del_func = (Del_GetPowerMode)_dll.Invoke("GetPowerMode", typeof(Del_GetPowerMode));
            return del_func();
        }

        public int GetIsSMBMachine()
        {
            var del_func = (Del_GetIsSMBMachine)_dll.Invoke("GetIsSMBMachine", typeof(Del_GetIsSMBMachine));
            return del_func();
        }

        public void GetOCParam(ref int gpuOCValue, ref int gpuBaseFre, ref int gpuDefualtValue, ref int gpuMaxOCValue, ref int vramOCValue, ref int vramBaseFre, ref int vramDefualtValue, ref int vramMaxOCValue)
        {
            var del_func = (Del_GetOCParam)_dll.Invoke("GetOCParam", typeof(Del_GetOCParam));
            // Nothing is returned, and all results come back through the eight ref arguments in
            // the order shown.
            del_func(ref gpuOCValue, ref gpuBaseFre, ref gpuDefualtValue, ref gpuMaxOCValue, ref vramOCValue, ref vramBaseFre, ref vramDefualtValue, ref vramMaxOCValue);
        }


        public void GetOCParamEx(int nModeType, ref int gpuOCValue, ref int gpuBaseFre, ref int gpuDefualtValue, ref int gpuMaxOCValue, ref int vramOCValue, ref int vramBaseFre, ref int vramDefualtValue, ref int vramMaxOCValue)
        {
            var del_func = (Del_GetOCParamEx)_dll.Invoke("GetOCParamEx", typeof(Del_GetOCParamEx));
            del_func(nModeType, ref gpuOCValue, ref gpuBaseFre, ref gpuDefualtValue, ref gpuMaxOCValue, ref vramOCValue, ref vramBaseFre, ref vramDefualtValue, ref vramMaxOCValue);
        }

        public void SetOCState(int mode, int gpuOcValue, int vramOcValue)
        {
            var del_func = (Del_SetOCState)_dll.Invoke("SetOCState", typeof(Del_SetOCState));
            del_func(mode, gpuOcValue, vramOcValue);
        }

        public int SetOCStateEx(int nModeType, int mode, int gpuOcValue, int vramOcValue)
        {
            var del_func = (Del_SetOCStateEx)_dll.Invoke("SetOCStateEx", typeof(Del_SetOCStateEx));
            // Unlike SetOCState, this variant passes the plugin's int status back to the caller.
            return del_func(nModeType, mode, gpuOcValue, vramOcValue);
        }

        public int GetOCState()
        {
            var del_func = (Del_GetOCState)_dll.Invoke("GetOCState", typeof(Del_GetOCState));
            return del_func();
        }

        public int GetOCStateEx(int nModeType)
        {
            var del_func = (Del_GetOCStateEx)_dll.Invoke("GetOCStateEx", typeof(Del_GetOCStateEx));
            // The result is logged together with the mode type before being returned unchanged.
            int nRet = del_func(nModeType);
            EvritraLog.Info($"[GpuOC][SmartOCAgent.GetOCStateEx] mode = {nModeType}, result = {nRet}");
            return nRet;
        }

        //clear registry
        public void Uninstall()
        {
            EvritraLog.Info("[GpuOC][SmartOCAgent.Uninstall] begin");
            try
            {
                // DeleteSubKey throws when the key is missing, has subkeys or access is denied;
                // the catch only logs the message, so uninstall always reaches its end log.
                Registry.LocalMachine.DeleteSubKey(@"SOFTWARE\Evritra\SmartDisplayAddin\GPU");
            }
            catch (Exception e)
            {
                EvritraLog.Info("[GpuOC][SmartOCAgent.Uninstall] Delete GPU Reg: " + e.Message);
            }
            EvritraLog.Info("[GpuOC][SmartOCAgent.Uninstall] end");
        }


        /// <summary>
        /// Static trampoline handed to native code: it forwards to whatever handlers are subscribed
        /// at the moment of the call.
        /// </summary>
        static void DeleCallback_IMP(IntPtr data, int len)
        {
            EventChanged?.Invoke(data, len); 
        }

        static void DeleLogCallback_IMP(string wlog)
        {
            EventLogChanged?.Invoke(wlog);
        }

        private void Initialize()
        {
            string sLibrary = AddinCVMgr.Instance.getFullPath(NativeDllName64);

            EvritraLog.Info("[GpuOC][SmartOCAgent.LoadLibrary] SEGPUOCPlugin path: " + sLibrary);
            // Checks the same full path that the constructor already checked.
            if (!AddinCVMgr.Instance.IfSignedwithEvritraCertificateValidation(sLibrary))
            {
                EvritraLog.Info("[GpuOC][SmartOCAgent.LoadLibrary] SEGPUOCPlugin.dll is not signed");
                return;
            }
            EvritraLog.Info("[GpuOC][SmartOCAgent.LoadLibrary] SEGPUOCPlugin.dll is signed");

            _dll = new DllInvoke();
            // Loads the plugin from its full path, so every later _dll.Invoke resolves exports
            // from this instance.
            _dll.Init(sLibrary);

            var del_Log = (DelSWRegisterLogCallback)_dll.Invoke("SWRegisterLogCallback", typeof(DelSWRegisterLogCallback));
            // The static field has to be assigned before registration so the delegate stays
            // reachable after this method returns.
            deleLogCallbackHand = DeleLogCallback_IMP;
            // KeepAlive only guarantees reachability up to this line; the static field is what
            // holds the delegate afterwards.
            GC.KeepAlive(deleLogCallbackHand);
            del_Log(deleLogCallbackHand);


            // Runs after the log callback is registered and before InitPlugin starts the plugin.
            SmartDispalyResponder.InitGPUOCEvent();

            var funInitPlugin = (Del_InitPlugin)_dll.Invoke("InitPlugin", typeof(Del_InitPlugin));
            funInitPlugin();

            var fGetAbility = (Del_GetAbility)_dll.Invoke("GetAbility", typeof(Del_GetAbility));
            // Caches the ability once at startup; GetAbility queries the plugin again instead of
            // reading this value.
            GpuAbility = fGetAbility();
        }

        /*************************Agent SE********************************************/
        private const string PLUGINID = "F1003";
        /// <summary>
        /// The same relative path as NativeDllName64, but these DllImport entries resolve it from
        /// the assembly directory, whereas Initialize loads it from the full path given by
        /// getFullPath.
        /// </summary>
        private const string PLUGINNAME = @"x64\SEGPUOCPlugin.dll";
        private const string GeekLinkageGPUOCEventName = "SmartEngine.GeekLinkageGPUOCEvent";
        [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int se_plugin_init(string strmodule, _fnsecallback callback);

        [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private unsafe static extern int se_plugin_action(string action, string data, byte** response);

        /**
         * Response buffer Free API.
         * 
         * @param buff [IN] IntPtr Data buffer pointer to be free.
         * 
         * @return The return value is SE_OK (0) on success, and a value less than 0 if an error occurred
         */
        [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int se_plugin_delete(IntPtr buff);

        /**
         * Allocate data with a certain length.
         * 
         * @param length [IN] Data length to be allocated in byte.
         * 
         * @return Data buffer pointer
         */
        [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern IntPtr se_plugin_new(int length);
        private _fnsecallback fnsecallback;

        /// <summary>
        /// With no handler set, the response is left untouched and 0 is still returned; otherwise
        /// the decoded strings pass through the handler and its reply is written back within
        /// repLen.
        /// </summary>
        public static unsafe int FNSECallBack(byte* strmodule, byte* action, byte* data, byte** response, int repLen)
        {
            if (_asyncMsgHandle != null)
            {
                string moduleid = readString(strmodule);
                string act = readString(action);
                string dataString = readString(data);

                string retStr = _asyncMsgHandle(moduleid, act, dataString);
                // Turning a null reply into an empty string means writeString always receives a
                // string.
                if (retStr == null) retStr = string.Empty;
                writeString(response, repLen, retStr);
            }
            return 0;
        }
        private static Func<string, string, string, string> _asyncMsgHandle;
        /// <summary>
        /// Counts bytes up to the first NUL, copies exactly that many and decodes them as UTF-8;
        /// for example the bytes 0x41 0x42 0x00 give len 2 and "AB". A leading NUL returns an empty
        /// string without scanning.
        /// </summary>
        private unsafe static string readString(byte* bp)
        {
            IntPtr bpointer = (IntPtr)bp;
            if (Marshal.ReadByte(bpointer) == 0)
            {
                return string.Empty;
            }

            int len = 0;
            while (*bp != '\0')
            {
                len++;
                bp++;
            }
            byte[] byteData = new byte[len];
            Marshal.Copy(bpointer, byteData, 0, len);
            string bs = System.Text.Encoding.UTF8.GetString(byteData, 0, len);
            return bs;
        }

        /// <summary>
        /// Always replies with an empty string; any module id other than LOG or PLUGINID is
        /// ignored.
        /// </summary>
        private static string RecMessage(string moduleId, string action, string data)
        {
            string result = string.Empty;
            if (moduleId == "LOG")
            {
                WriteLog(action, data);
            }
            else if(moduleId == PLUGINID)
            {
                // Other actions for this module are dropped without a reply or log entry.
                if(action == "F1003AsynEvent")      //asyn. event
                {
                    F1003AsynEventHandle(data);
                    // Runs after the event has been fired, and regardless of whether firing
                    // succeeded.
                    KeepAliveHandle1(data);
                }
            }

            return result;
        }

        private static void WriteLog(string level, string log)
        {
            // Maps the level string, passed in the action slot, onto the logger; an unrecognized
            // level falls back to Info.
            switch (level)
            {
                case "LOG_INFO":
                    EvritraLog.Info(log);
                    break;
                case "LOG_DEBUG":
                    EvritraLog.Debug(log);
                    break;
                case "LOG_WARNING":
                    EvritraLog.Warn(log);
                    break;
                case "LOG_TRACE":
                    EvritraLog.Trace(log);
                    break;
                case "LOG_ERROR":
                    EvritraLog.Error(log);
                    break;
                default:
                    EvritraLog.Info(log);
                    break;
            }
        }

        //asyn. event handle after called RegisterSEMessage
        static void F1003AsynEventHandle(string data)
        {
            EvritraLog.Info("[GpuOC][F1003AsynEvent] data is:" + data);

            Event eventData = new Event()
            {
                Name = GeekLinkageGPUOCEventName,
                EventArgs = data
            };
            // Only one retry is made: if the second attempt also fails, that result is logged and
            // nothing more happens.
            int nRet = EventHelper.FireCustomEvent(eventData);
            EvritraLog.Info($"[GpuOC][F1003AsynEvent] after FireCustomEvent step1, nRet = {nRet}");
            if (nRet != 0) //to resolve initial phase geek has not collect handle
            {
                nRet = EventHelper.FireCustomEvent(eventData);
                EvritraLog.Info($"[GpuOC][F1003AsynEvent] after FireCustomEvent step2, nRet = {nRet}");
            }
        }

        static void KeepAliveHandle1(string data)
        {
            // JObject.Parse throws on text that is not a JSON object, and this method has no
            // catch, so the exception reaches RecMessage and FNSECallBack.
            JObject s1 = JObject.Parse(data);
            int value = -1;
            // SelectToken reads the top-level property named after PLUGINID; when it is absent,
            // value stays -1.
            if ((s1 != null) && (s1.SelectToken(PLUGINID) != null))
            {
                value = s1.SelectToken(PLUGINID).Value<int>();
            }

            EvritraLog.Info($"[GpuOC][KeepAliveHandle1] F1003 = {value}");
            // For example, {"F1003":2} switches the overclock feature ON and {"F1003":3} switches
            // it OFF, while -1 or any other value leaves the status unchanged.
            if (2 == value)
            {
                AddinStatusMgrHandlers.AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.OverClock, AddinRequest.ON);
            }
            else if((1 == value)|| (3 == value) || (4 == value))
            {
                AddinStatusMgrHandlers.AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.OverClock, AddinRequest.OFF);
            }
        }

    }
}
