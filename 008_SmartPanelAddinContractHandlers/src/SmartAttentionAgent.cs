/*
 * Wraps a native attention plugin that takes named actions with string data and replies through
 * plugin-allocated UTF-8 buffers, which must be freed with se_plugin_delete. The first SendMsg
 * lazily runs Initialize, which registers RecMessage as the handler and sends an "init" action.
 * After that, messages the plugin starts itself arrive through FNSECallBack into RecMessage, which
 * either logs them or fires the attention event. The public get and set methods build JSON
 * commands, send them through the shared Instance, and read the replies into Root objects.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;


namespace SmartPanelAddin.ContractHandlers
{
    public class SmartAttentionAgent
    {
        private const string PLUGINNAME = "SEAttentionPlugin64.dll";
        /// <summary>
        /// The delegate handed to the plugin is held in this field so it stays reachable as long as
        /// the instance does; the singleton keeps the instance alive.
        /// </summary>
        private _fnsecallback fnsecallback;

        private const string ADDINID = "F4010";

        const string RegistryPath = @"SOFTWARE\Evritra\VantageService\AddinData";

        const string ATTENTIONEVENTNAME = "AttentionEvent";

        /// <summary>
        /// Static so the static FNSECallBack can reach the handler; while it is null, callbacks are
        /// ignored and return 0.
        /// </summary>
        static Func<string, string, string, string> _asyncMsgHandle;

        #region Native functions

        [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        static extern int se_plugin_init(string strmodule, _fnsecallback callback);

        [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        static unsafe extern int se_plugin_action(string action, string data, byte** response);

        [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        static extern int se_plugin_delete(IntPtr buff);

        [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        static extern IntPtr se_plugin_new(int length);

        /// <summary>
        /// Reads a NUL-terminated UTF-8 buffer owned by the plugin; a null pointer (no reply) reads
        /// as an empty string.
        /// </summary>
        static unsafe string readString(byte* bp)
        {
            // Captured before the loop advances bp, so Marshal.Copy starts at the first byte.
            IntPtr bip = (IntPtr)bp;

            // An empty native string or no reply yields string.Empty, which SendMsg uses to decide
            // whether to free the buffer.
            if (bp == null || Marshal.ReadByte(bip) == 0)
                return string.Empty;

            // calculate the bytes array size
            int size = 0;
            // Counts bytes up to the terminator; for example "ok" followed by NUL gives size 2.
            while (*bp != 0)
            {
                size++;
                bp++;
            }

            var data = new byte[size];
            Marshal.Copy(bip, data, 0, size);
            return Encoding.UTF8.GetString(data, 0, size);
        }

        #endregion

        #region SevenEngine wrapper

        /// <summary>
        /// Makes plugin setup happen on the first SendMsg of the process rather than on every call.
        /// </summary>
        static bool isInit = false;
        
        public void Initialize()
        {
            RegisterSEMessage(RecMessage);
        }


        static SmartAttentionAgent _instance = null;
        /// <summary>
        /// Lazily created on first access and reused afterwards, so every call shares one
        /// registered callback and one isInit flag.
        /// </summary>
        public static SmartAttentionAgent Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SmartAttentionAgent();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Matches the native callback signature with cdecl, as the imports also use.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe delegate int _fnsecallback(byte* strmodule, byte* action, byte* data, byte[] response, int repLen);

        /// <summary>
        /// The handler is stored before se_plugin_init, so every callback the plugin makes from
        /// then on reaches it. The "init" reply is read, and its buffer is freed whenever the
        /// pointer is non-null.
        /// </summary>
        public unsafe void RegisterSEMessage(Func<string, string, string, string> callback)
        {
            _asyncMsgHandle = callback;
            // Keep a reference to the delegate for the callback function so that
            // it doesn't get garbage collected while native code is still trying to
            // use it.
            fnsecallback = new _fnsecallback(FNSECallBack);
            se_plugin_init(ADDINID, fnsecallback);
            System.GC.KeepAlive(fnsecallback);

            byte* resp = null;
            se_plugin_action("init", "init", &resp);
            readString(resp);
            if (resp != null)
            {
                se_plugin_delete((IntPtr)resp);
            }
        }

        /// <summary>
        /// Maps caller actions to plugin actions: "SetStatus" becomes set_attention_status and
        /// "SetDelay" becomes set_attention_delay, and get_attention, reg_event, session_ac and
        /// session_dc pass through unchanged. Any other action is logged, skips the plugin, and
        /// returns an empty string.
        /// </summary>
        public unsafe string SendMsg(string moduleId, string action, string data)
        {
            byte* resp = null;
            string resp_out = string.Empty;

            if (!isInit)
            {
                Initialize();
                isInit = true;
            }

            if (action == "get_attention")
            {
                se_plugin_action("get_attention", data, &resp);
                resp_out = readString(resp);
            }
            else if (action == "SetStatus")
            {
                se_plugin_action("set_attention_status", data, &resp);
                resp_out = readString(resp);
            }
            else if (action == "SetDelay")
            {
                se_plugin_action("set_attention_delay", data, &resp);
                resp_out = readString(resp);
            }
            else if (action == "reg_event")
            {
                se_plugin_action("reg_event", data, &resp);
                resp_out = readString(resp);
            }
            else if (action == "session_ac")
            {
                se_plugin_action("session_ac", data, &resp);
                resp_out = readString(resp);
            }
            else if (action == "session_dc")
            {
                se_plugin_action("session_dc", data, &resp);
                resp_out = readString(resp);
            }
            else
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Info("no valid action");
            }

            // For an unknown action, resp is still null and resp_out is empty, so no delete is
            // attempted.
            if (resp_out != string.Empty)
            {
                se_plugin_delete((IntPtr)resp);
            }

            return resp_out;

        }

        /// <summary>
        /// Turns the three native strings into managed text, passes them to the handler, and
        /// replaces a null reply with an empty string. The return value is 0 whether or not a
        /// handler is set.
        /// </summary>
        private unsafe static int FNSECallBack(byte* strmodule, byte* action, byte* data, byte[] response, int repLen)
        {
            if (_asyncMsgHandle != null)
            {
                var moduleId = readString(strmodule);
                var szaction = readString(action);
                var szdata = readString(data);
                string resp = _asyncMsgHandle(moduleId, szaction, szdata);

                resp = resp ?? "";
                response = Encoding.UTF8.GetBytes(resp);
                repLen = response.Length;
            }
            return 0;
        }


        #endregion

        #region callbacks implemented

        /// <summary>
        /// Actions starting with "LOG" are logged with the action as the level, and AttentionEvent
        /// is fired on the event hub with the raw data as EventArgs. Any other action is ignored,
        /// and the reply is always empty.
        /// </summary>
        private static string RecMessage(string moduleId, string action, string data)
        {
            if (action.StartsWith("LOG"))
            {
                WriteLog(action, data);
            }
            else if (action == ATTENTIONEVENTNAME)
            {
                Evritra.VantageService.Utilities.EventHub.EventArgs.Event Event = new Evritra.VantageService.Utilities.EventHub.EventArgs.Event { Name = ATTENTIONEVENTNAME, EventArgs = data };
                Evritra.VantageService.Utilities.LogUtil.Logger.Info(" Fire Custom Event: Name = " + Event.Name + ", EventArgs = " + Event.EventArgs + " ");
                Evritra.VantageService.Utilities.EventHub.EventHelper.FireCustomEvent(Event);
            }
            
            return string.Empty;
        }

        #endregion

        #region helper functions

        /// <summary>
        /// An unrecognised level such as "LOG_FATAL" falls through to Info.
        /// </summary>
        static void WriteLog(string level, string log)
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
        /// Sends get_attention with empty data and copies the reply into the response. For a reply
        /// of {"status":"2","delay":"10","available":"1"}, Delay is 10 and Available is 1.
        /// Convert.ToInt16 turns a missing (null) delay or available into 0. The lock keeps
        /// concurrent queries one at a time.
        /// </summary>
        public string GetAttention()
        {
            PayloadTypes.AttentionResponse result = new PayloadTypes.AttentionResponse();

            lock (GetAttentionLockObject)
            {
                Root resp = Newtonsoft.Json.JsonConvert.DeserializeObject<Root>(SmartAttentionAgent.Instance.SendMsg(ADDINID, "get_attention", string.Empty));

                result.Status = resp.status;
                result.Delay = Convert.ToInt16(resp.delay);

                result.Available = Convert.ToInt16(resp.available);
            }

            return result.ToJson();
        }

        /// <summary>
        /// The payload becomes an Int16 inside AttentionStatusCmd.Steps, so a non-numeric payload
        /// throws FormatException before anything is sent. Only the status field of the reply is
        /// returned.
        /// </summary>
        public string SetAttentionStatus(string payload)
        {
            PayloadTypes.AttentionStatusResponse result = new PayloadTypes.AttentionStatusResponse();

            var cell = new PayloadTypes.AttentionStatusCmdCell()
            {
                Status = Convert.ToInt16(payload)
            };

            var cmd = new PayloadTypes.AttentionStatusCmd
            {
                Steps = cell
            };
            string input = cmd.ToJson();

            Root resp = Newtonsoft.Json.JsonConvert.DeserializeObject<Root>(SmartAttentionAgent.Instance.SendMsg(ADDINID, "SetStatus", input));

            result.Status = resp.status;
            
            return result.ToJson();
        }

        /// <summary>
        /// Builds the command the same way as SetAttentionStatus. The reply's delay is copied as a
        /// string, without conversion.
        /// </summary>
        public string SetAttentionDelay(string payload)
        {
            PayloadTypes.AttentionDelayResponse result = new PayloadTypes.AttentionDelayResponse();

            var cell = new PayloadTypes.AttentionDelayCmdCell()
            {
                Delay = Convert.ToInt16(payload)
            };

            var cmd = new PayloadTypes.AttentionDelayCmd
            {
                Steps = cell
            };
            string input = cmd.ToJson();

            Root resp = Newtonsoft.Json.JsonConvert.DeserializeObject<Root>(SmartAttentionAgent.Instance.SendMsg(ADDINID, "SetDelay", input));

            result.Delay = resp.delay;
            
            return result.ToJson();
        }
        /// <summary>
        /// Static, so one lock covers every instance; GetAttention is its only user.
        /// </summary>
        private static object GetAttentionLockObject = new object();
        private static bool isModeSupportAttention = true;

        /// <summary>
        /// The result is discarded; the call still triggers first-use plugin setup and a status
        /// query.
        /// </summary>
        public void AfterSessionLogon()
        {
            GetAttention();
        }

        /// <summary>
        /// Sends status "1" (off, per the responder's mapping) while the plugin is still reachable,
        /// and then removes the add-in's registry data.
        /// </summary>
        public void Uninstall()
        {
            //turn off attention feature when uninstall
            SetAttentionStatus("1");
            DeleteAttentionRegistry();
        }

        /// <summary>
        /// Opens the parent key for writing, and does nothing if it is absent. DeleteSubKeyTree is
        /// told to throw if the subkey is missing; that exception, like any other, is caught and
        /// logged.
        /// </summary>
        private void DeleteAttentionRegistry()
        {
            try
            {
                using (var localMachine = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryPath, true))
                {
                    if (localMachine != null)
                    {
                        localMachine.DeleteSubKeyTree("SmartAttentionAddin", true);
                        Evritra.VantageService.Utilities.LogUtil.Logger.Info("Delete Registry: SmartAttentionAddin");
                    }
                }
            }
            catch (Exception e)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error("An error occurred when delete a registry key: " + e.Message);
            }
        }

        /// <summary>
        /// Sends reg_event with null data on every mode change.
        /// </summary>
        public void AfterModeChange(string newValue)
        {
            string data = null;
            Instance.SendMsg(ADDINID, "reg_event", data);
        }

        /// <summary>
        /// AC mode sends session_ac and DC mode sends session_dc; any other power mode sends
        /// nothing.
        /// </summary>
        public void AfterPowerChange(PowerMode powerMode)
        {
            if (powerMode == PowerMode.ACmode)
            {
                string data = string.Empty;
                Instance.SendMsg(ADDINID, "session_ac", data);
            }

            if (powerMode == PowerMode.DCmode)
            {
                string data = string.Empty;
                Instance.SendMsg(ADDINID, "session_dc", data);
            }
        }
        #endregion
    }
}
