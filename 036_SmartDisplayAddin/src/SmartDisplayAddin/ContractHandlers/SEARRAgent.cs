/*
 * Bridges the addin to a native adaptive refresh rate plugin loaded from an x64 subfolder beside
 * the assembly. GetInstance builds a single instance. Its constructor checks the DLL's signature
 * and passes OnARRdCallback to RegisterSEMessage only when that check succeeds. Native calls
 * arrive through FNSECallBack as null-terminated UTF-8 strings; readString decodes them and
 * _asyncMsgHandle receives them. OnARRdCallback then routes each call either to SyncSendMsg for
 * this plugin's module or to WriteLog for native log output. The public query and set methods wrap
 * SyncSendMsg with fixed action names and return its raw reply string.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Evritra.VantageService.Utilities;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmartDisplayAddin.ContractHandlers.AddinMgr;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace SmartDisplayAddin.ContractHandlers
{
    public partial class SEARRAgent
    {
        /// <summary>
        /// The Cdecl convention here must match the native declaration, because the caller and
        /// callee must agree on who cleans the stack.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate int _fnsecallback(byte* strmodule, byte* action, byte* data, byte** response, int repLen);

        [DllImport("x64\\SEAdaptiveRefreshRatePlugin.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int se_plugin_init([MarshalAs(UnmanagedType.LPStr)] string strmodule, _fnsecallback callback);

        [DllImport("x64\\SEAdaptiveRefreshRatePlugin.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private unsafe static extern int se_plugin_action([MarshalAs(UnmanagedType.LPStr)] string action, [MarshalAs(UnmanagedType.LPStr)] string data, byte** response);

        [DllImport("x64\\SEAdaptiveRefreshRatePlugin.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int se_plugin_delete(IntPtr buff);

        [DllImport("x64\\SEAdaptiveRefreshRatePlugin.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern IntPtr se_plugin_new(int length);

        /// <summary>
        /// Module id that OnARRdCallback matches to forward a message to SyncSendMsg. PluginAction
        /// also uses it as both keys in the set_arr JSON.
        /// </summary>
        private const string PLUGINID = "F2004";

        /// <summary>
        /// Native log levels arrive as these strings in the action argument of a "LOG" callback,
        /// and WriteLog maps them to logger methods.
        /// </summary>
        private const string _EVRITRA_LOG_LEVEL_ERROR = "1";
        private const string _EVRITRA_LOG_LEVEL_WARNING = "2";
        private const string _EVRITRA_LOG_LEVEL_INFO = "3";
        private const string _EVRITRA_LOG_LEVEL_TRACE = "4";
        private const string _EVRITRA_LOG_LEVEL_DEBUG = "5";
        /// <summary>
        /// Same relative path as in the DllImport attributes; getFullPath resolves it for the
        /// signature check.
        /// </summary>
        private const string NativeDllName = @"x64\SEAdaptiveRefreshRatePlugin.dll";

        public static SEARRAgent _instance = null;
        private static readonly object _obj = new object();
        private _fnsecallback fnsecallback;
        /// <summary>
        /// While this is null, FNSECallBack returns 0 without decoding anything or writing a
        /// response.
        /// </summary>
        private static Func<string, string, string, string> _asyncMsgHandle;

        /// <summary>
        /// Set once by the constructor. When it is false, no handler is passed to
        /// RegisterSEMessage, and SEARRResponder.GetAbility returns a fixed payload with ability 0.
        /// </summary>
        public bool _bIsSigned = false;
        private SEARRAgent()
        {
            var arrPath = AddinCVMgr.Instance.getFullPath(NativeDllName);
            _bIsSigned = AddinCVMgr.Instance.IfSignedwithEvritraCertificateValidation(arrPath);
            if (!_bIsSigned)
            {
                return;
            }
            RegisterSEMessage(OnARRdCallback);
        }

        public bool GetIfSigned() {
            return _bIsSigned;
        }

        /// <summary>
        /// The lock is taken on every call, so the null check and the construction happen together
        /// and only one instance is ever built.
        /// </summary>
        public static SEARRAgent GetInstance()
        {
            lock (_obj)
            {
                if (_instance == null)
                {
                    _instance = new SEARRAgent();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Decodes the three native strings, passes them to the handler, and writes the reply back
        /// through response, limited by repLen. A null reply becomes an empty string. The return
        /// value is always 0, whether or not a handler exists.
        /// </summary>
        public static unsafe int FNSECallBack(byte* strmodule, byte* action, byte* data, byte** response, int repLen)
        {
            if (_asyncMsgHandle != null)
            {
                string strModule = readString(strmodule);
                string strAction = readString(action);
                string strData = readString(data);
                string strResponse = _asyncMsgHandle(strModule, strAction, strData) ?? string.Empty;
                writeString(response, repLen, strResponse);
            }
            return 0;
        }

        /// <summary>
        /// Only two module ids are routed. Messages for "F2004" are forwarded, and their
        /// SyncSendMsg reply is returned. For "LOG", action is the level and data is the text. Any
        /// other id returns an empty string.
        /// </summary>
        public string OnARRdCallback(string moduleId, string action, string data)
        {
            string strResult = string.Empty;
            if (moduleId == PLUGINID)
            {
                strResult = SyncSendMsg(action, data);
            }
            else if (moduleId == "LOG")
            {
                WriteLog(action, data);
            }
            return strResult;
        }
        /// <summary>
        /// Level "2" goes to Warn and "4" to Trace; an unknown level string falls back to Info.
        /// </summary>
        public void WriteLog(string level, string log)
        {
            switch (level)
            {
                case _EVRITRA_LOG_LEVEL_INFO:
                    LogUtil.Logger.Info(log);
                    break;
                case _EVRITRA_LOG_LEVEL_DEBUG:
                    LogUtil.Logger.Debug(log);
                    break;
                case _EVRITRA_LOG_LEVEL_WARNING:
                    LogUtil.Logger.Warn(log);
                    break;
                case _EVRITRA_LOG_LEVEL_TRACE:
                    LogUtil.Logger.Trace(log);
                    break;
                case _EVRITRA_LOG_LEVEL_ERROR:
                    LogUtil.Logger.Error(log);
                    break;
                default:
                    LogUtil.Logger.Info(log);
                    break;
            }
        }

        /// <summary>
        /// Returns true only when the JSON reply has error_code equal to 0. JObject.Parse throws on
        /// a reply that is not a JSON object, and that exception reaches the caller.
        /// </summary>
        public bool Reset()
        {
            bool bResult = false;
            string strResponse = SyncSendMsg("uninstall_resetsetting", string.Empty);

            // parse the result
            JObject reponseObject = JObject.Parse(strResponse);
            if (reponseObject != null)
            {
                var errCode = reponseObject["error_code"];
                bResult = errCode.Value<int>() == 0;
            }
            return bResult;
        }

        public string GetAbility()
        {
            string result = SyncSendMsg("ability", "");
            return result;
        }

        public string GetARRState()
        {
            string result = SyncSendMsg("get_arr", "");
            return result;
        }

        public string SetARRState(string strParameter)
        {
            string result = SyncSendMsg("set_arr", strParameter);
            return result;
        }

        /// <summary>
        /// Maps a short action name to a plugin message. Only set_arr uses data; the other actions
        /// ignore it.
        /// </summary>
        public string PluginAction(string action, int data)
        {
            string result = string.Empty;
            if (action == "ability")
            {
                result = SyncSendMsg("ability", "");
            }
            else if (action == "get_arr")
            {
                result = SyncSendMsg("get_arr", "");
            }
            else if (action == "set_arr")
            {
                string strData = data.ToString();
                // For data 60 this builds {"F2004":{"F2004":60}}.
                string strParameter = "{\"F2004\":{\"F2004\":" + strData + "}}";
                result = SyncSendMsg("set_arr", strParameter);
            }
            else if (action == "uninstall_resetting")
            {
                // The accepted name "uninstall_resetting" sends "uninstall_resetsetting", the same
                // message that Reset sends.
                result = SyncSendMsg("uninstall_resetsetting", "");
            }
            else
            {
                // An unknown action sends nothing and returns an empty string.
                LogUtil.Logger.Info("wrong action!");
            }
            LogUtil.Logger.Info("=====> action: " + action + "strResponse: " + result);

            return result;
        }
        /// <summary>
        /// Reads bytes up to the null terminator and decodes them as UTF-8. For example, the bytes
        /// 'o','n',0 give size 2 and the result "on". A pointer to a zero byte returns an empty
        /// string without scanning.
        /// </summary>
        private static unsafe string readString(byte* bp)
        {
            IntPtr p = (IntPtr)bp;
            if (Marshal.ReadByte(p) == 0)
            {
                return String.Empty;
            }
            else
            {
                int size = 0;
                byte* bpCount = (byte*)p.ToPointer();

                while (*bpCount != 0)
                {
                    ++size;
                    ++bpCount;
                }

                byte[] bs = new byte[size];
                Marshal.Copy(p, bs, 0, size);
                string s = System.Text.Encoding.UTF8.GetString(bs, 0, size);
                return s;
            }
        }
    }
}
