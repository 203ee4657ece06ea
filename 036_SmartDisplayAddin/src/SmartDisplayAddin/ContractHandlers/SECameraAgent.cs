/*
 * A singleton that bridges the add-in to the native camera plugin library. The constructor checks
 * the plugin DLL's signature through AddinCVMgr and registers OnCameradCallback with
 * RegisterSEMessage only when that check passes. FNSECallBack matches the native callback
 * signature: it decodes three null-terminated UTF-8 strings, passes them to _asyncMsgHandle when
 * one is set, and writes the reply into the caller's buffer. OnCameradCallback sends messages for
 * module "F2006" to SyncSendMsg and messages for module "LOG" to WriteLog. The public getters and
 * setters each forward a fixed action name and payload through SyncSendMsg and return its raw
 * reply string.
 */
using System;
using System.Runtime.InteropServices;

using Evritra.VantageService.Utilities.LogUtil;
using System.Text;
using Newtonsoft.Json.Linq;
using SmartDisplayAddin.ContractHandlers.AddinMgr;

namespace SmartDisplayAddin.ContractHandlers
{
    public partial class SECameraAgent
    {

        /// <summary>
        /// OnCameradCallback matches this module id to route messages to SyncSendMsg, and
        /// PluginAction uses it as the outer key of the glare JSON.
        /// </summary>
        private const string PLUGINID = "F2006";
        /// <summary>
        /// Static handler that FNSECallBack forwards to; while it is null the callback returns 0
        /// and leaves the response buffer untouched.
        /// </summary>
        private static Func<string, string, string, string> _asyncMsgHandle;
        static public SECameraAgent _instance = null;
        static readonly Object _obj = new Object();

        //事件响应log
        private const string _EVRITRA_LOG_LEVEL_ERROR = "1"; //log level – error
        /// <summary>
        /// WriteLog compares the action string of "LOG" messages with these level codes, and any
        /// other value falls back to Info.
        /// </summary>
        private const string _EVRITRA_LOG_LEVEL_WARNING = "2";   //log level -  warning.
        private const string _EVRITRA_LOG_LEVEL_INFO = "3";   //log level – info
        private const string _EVRITRA_LOG_LEVEL_TRACE = "4";  //log level - trace
        private const string _EVRITRA_LOG_LEVEL_DEBUG = "5";    //log level - debug

        /// <summary>
        /// The relative path is resolved to a full path for the signature check, and the imports
        /// below look for it next to the assembly.
        /// </summary>
        const string NativeDllName = "x64\\SECameraPlugin.dll";


        [DllImport(NativeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int se_plugin_init(string strmodule, _fnsecallback callback);

        /// <summary>
        /// The byte** parameter lets the native side write a pointer into the caller's variable
        /// rather than fill a caller-sized buffer.
        /// </summary>
        [DllImport(NativeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private unsafe static extern int se_plugin_action(string action, string data, byte** response);

        [DllImport(NativeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int se_plugin_delete(IntPtr buff);

        [DllImport(NativeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern IntPtr se_plugin_new(int length);

        /// <summary>
        /// Set once in the constructor; when it is false, no callback is registered for this
        /// instance.
        /// </summary>
        public bool _bIsSigned = false;
        SECameraAgent()
        {
            String strCameraPluginDllfile = AddinCVMgr.Instance.getFullPath(NativeDllName);
            // The signature check gates registration, so an unsigned plugin file gets no message
            // handler from this instance.
            _bIsSigned = AddinCVMgr.Instance.IfSignedwithEvritraCertificateValidation(strCameraPluginDllfile);
            if (!_bIsSigned)
            {
                return;
            }
            RegisterSEMessage(OnCameradCallback);
        }

        public Boolean GetIfSigned()
        {
            return _bIsSigned;
        }


        /// <summary>
        /// Every call takes the lock, so the constructor and its signature check run at most once
        /// even when callers race.
        /// </summary>
        public static SECameraAgent GetInstance()
        {
            lock (_obj)
            {
                if (_instance == null)
                {
                    _instance = new SECameraAgent();
                }
                return _instance;
            }

        }
        /// <summary>
        /// The Cdecl convention and the pointer layout have to match the native declaration used by
        /// se_plugin_init.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate Int32 _fnsecallback(
           Byte* strmodule,
           Byte* action,
           Byte* data,
           Byte** response,
           Int32 repLen
        );

        private _fnsecallback fnsecallback;
        /// <summary>
        /// Returns 0 in every case. A null reply is turned into an empty string so writeString
        /// always gets text, and repLen is passed through as the limit for the reply.
        /// </summary>
        unsafe static public Int32 FNSECallBack(Byte* strmodule, Byte* action, Byte* data, Byte** response, Int32 repLen)
        {

            if (null != _asyncMsgHandle)
            {
                String moduleName = readString(strmodule);
                String actionName = readString(action);
                String strdata = readString(data);

                String rsp = _asyncMsgHandle(moduleName, actionName, strdata);
                if (null == rsp)
                {
                    rsp = string.Empty;
                }
                writeString(response, repLen, rsp);

            }
            return 0;
        }

        /// <summary>
        /// Returns an empty string for unknown modules and for log messages. For "LOG", action
        /// carries the level and data carries the text, so ("LOG", "2", "msg") calls
        /// Logger.Warn("msg") and returns "".
        /// </summary>
        public String OnCameradCallback(String moduleId, String action, String data)
        {
            String rsp = string.Empty;

            if (moduleId == PLUGINID)
            {
                rsp = SyncSendMsg(action, data);
            }
            else if (moduleId == "LOG")
            {
                WriteLog(action, data);
            }
            return rsp;
        }


        //写日志
        public void WriteLog(String level, String log)
        {
            // Example: "4" goes to Trace, while "7" or an empty string falls through to Info.
            switch (level)
            {
                case _EVRITRA_LOG_LEVEL_INFO:
                    {
                        Logger.Info(log);
                        break;
                    }
                case _EVRITRA_LOG_LEVEL_DEBUG:
                    {
                        Logger.Debug(log);
                        break;
                    }
                case _EVRITRA_LOG_LEVEL_WARNING:
                    {
                        Logger.Warn(log);
                        break;
                    }
                case _EVRITRA_LOG_LEVEL_TRACE:
                    {
                        Logger.Trace(log);
                        break;
                    }
                case _EVRITRA_LOG_LEVEL_ERROR:
                    {
                        Logger.Error(log);
                        break;
                    }
                default:
                    {
                        Logger.Info(log);
                        break;
                    }
            }

        }
        /*
        {
          "error_code":0
        }
        */
        public Boolean Reset()
        {
            Boolean bReset = false;
            // Returns true only when the reply's error_code is 0: {"error_code":0} gives true and
            // {"error_code":5} gives false. Any exception from parsing the reply propagates to the
            // caller.
            String rsp = SyncSendMsg("uninstall_resetsetting", string.Empty);
            JObject resetJO = JObject.Parse(rsp);
            if (null != resetJO)
            {
                bReset = resetJO["error_code"].Value<int>() == 0 ? true : false;
            }
            return bReset;
        }

        public String GetCameraAbility()
        {
            Logger.Info("GetCameraAbility");

            String strResponse = SyncSendMsg("ability", "");

            return strResponse;
        }
        public String GetCameraState()
        {
            Logger.Info("GetCameraState");
            String strResponse = SyncSendMsg("get_camera_state", "");
            return strResponse;
        }
        /// <summary>
        /// strParameter is sent unchanged, so the caller must supply the JSON that the plugin
        /// expects.
        /// </summary>
        public String SetGlareState(String strParameter)
        {
            Logger.Info("SetGlareState");
            String strResponse = SyncSendMsg("set_glare_state", strParameter);
            return strResponse;
        }
        public String SetAvatarState(String strParameter)
        {
            String strResponse = SyncSendMsg("set_avatar_state", strParameter);
            return strResponse;
        }
        /// <summary>
        /// Only set_glare_state uses data. set_avatar_state sends nothing and returns an empty
        /// string, and an unrecognised action is logged and also returns an empty string.
        /// </summary>
        public String PluginAction(String action, int data)
        {

            String strResponse = String.Empty;

            if (action == "ability")
            {
                strResponse = SyncSendMsg("ability", "");
            }
            else if (action == "get_camera_state")
            {
                strResponse = SyncSendMsg("get_camera_state", "");
            }
            else if (action == "set_glare_state")
            {
                String strValue = data.ToString();
                // For data 1 this builds {"F2006":{"F20061":1}}.
                String strJson = "{\"F2006\":{\"F20061\":" + strValue + "}}";
                strResponse = SyncSendMsg("set_glare_state", strJson);
            }
            else if (action == "set_avatar_state")
            {
            }
            else if (action == "uninstall_resetting")
            {
                // The caller's action "uninstall_resetting" is sent as the plugin action
                // "uninstall_resetsetting", the same one Reset uses.
                strResponse = SyncSendMsg("uninstall_resetsetting", "");
            }
            else
            {
                Logger.Info("wrong action!");
            }
            // Runs for every action, including unrecognised ones.
            Logger.Info("=====> action: "+action+ "strResponse: " + strResponse);
            return strResponse;
        }

        /// <summary>
        /// An empty string returns early. Otherwise the loop counts bytes up to the zero
        /// terminator, so the length is in bytes and multi-byte UTF-8 decodes correctly: bytes
        /// 'o','k',0 give a length of 2 and the string "ok".
        /// </summary>
        unsafe static private String readString(Byte* bp)
        {
            IntPtr ip = (IntPtr)bp;
            if (0 == Marshal.ReadByte(ip))
            {
                return string.Empty;
            }

            int len = 0;
            while (0 != *bp)
            {
                len++;
                bp++;
            }
            Byte[] buff = new Byte[len];
            Marshal.Copy(ip, buff, 0, len);
            String str = Encoding.UTF8.GetString(buff, 0, len);

            return str;
        }
    }
}
