/*
 * Lazily creates one agent that initialises two native plugins, noise cancelling and recording.
 * For each plugin it registers a callback and then sends "init". Native code calls
 * OnNoiseCancelledCallback with a module id, action and data, and the callback routes by module
 * id: it relays to either plugin wrapper or another agent, parses JSON notifications, writes log
 * lines, or reports telemetry. Outgoing messages from managed code use SyncSendMsg, which reaches
 * only the noise-cancelling plugin.
 */
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmartNoiseCancelledAddin.ContractHandlers;
using SmartNoiseCancelledAddin.Helper;
using System.Resources;
using System.Runtime.InteropServices.ComTypes;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace SmartNoiseCancelledAddin
{
    /// <summary>
    /// it's just a core part of SE-Feature, there will be plenty releative component coops here.
    /// e.g. SE-Recording functions...
    /// </summary>
    public class SENoiseCancelledAgent
    {
        /// <summary>
        /// These two ids match the ADDINID that each wrapper passes to se_plugin_init.
        /// </summary>
        private const string NCPLUGINID = "F4006";
        private const string REPLUGINID = "F4016";
        /// <summary>
        /// These codes arrive as the action string of "LOG" module messages and are matched as text
        /// by WriteLog.
        /// </summary>
        private const string _EVRITRA_LOG_LEVEL_ERROR = "1";
        private const string _EVRITRA_LOG_LEVEL_WARNING = "2";
        private const string _EVRITRA_LOG_LEVEL_INFO = "3";
        private const string _EVRITRA_LOG_LEVEL_TRACE = "4";
        private const string _EVRITRA_LOG_LEVEL_DEBUG = "5";

        private static object _obj = new object();
        private static SENoiseCancelledAgent _instance;

        #region public function
        private SENoiseCancelledAgent()
        {
            // Registering first also calls se_plugin_init inside the wrapper, so each plugin is
            // initialised before "init" is sent to it.
            SENoiseCancellingWrap.Instance.RegisterSEMessage(OnNoiseCancelledCallback);
            SENoiseCancellingWrap.Instance.SyncSendMsg("init", "");

            SERecordingWrap.Instance.RegisterSEMessage(OnRecordingCallback);
            SERecordingWrap.Instance.SyncSendMsg("init", "");
        }

        //异步回调,共同使用
        static string OnNoiseCancelledCallback(string moduleId, string action, string data)
        {
            string result = string.Empty;

            // A message naming a plugin module is forwarded synchronously, and that plugin's reply
            // is handed back to the native caller. This lets one plugin reach the other through
            // this managed relay.
            if (moduleId == REPLUGINID)
            {
                result = SERecordingWrap.Instance.SyncSendMsg(action, data);
            }
            else if (moduleId == NCPLUGINID)
            {
                result = SENoiseCancellingWrap.Instance.SyncSendMsg(action, data);
            }
            else if (moduleId == "F5001")
            {
                result = EarphoneTwsAgent.Instance.SendMsgToPlugin(action, data);
            }
            else if (moduleId == "F0006")
            {
                // The data must be a JSON object, since JObject.Parse throws on other text. A
                // message is acted on only when it carries both cmd and error_code. A
                // stop_record_voiceid that also carries seconds passes the code to SetWaitHandle.
                // A notify_ui_refresh goes through EventMerge, so a burst of refreshes yields one
                // callback. The reply is empty in every case.
                JObject obj = JObject.Parse(data);
                if (obj != null && obj.ContainsKey("cmd") && obj.ContainsKey("error_code"))
                {
                    string cmd = obj["cmd"].Value<string>();
                    int code = obj["error_code"].Value<int>();
                    if (cmd == "stop_record_voiceid" && obj.ContainsKey("seconds"))
                    {
                        SmartNoiseCancelledAgent.GetInstance().SetWaitHandle(code);
                    }
                    else if (cmd == "notify_ui_refresh")
                    {
                        EventMerge.GetInstance().AddEvent();
                    }
                }
                result = string.Empty;
            }
            else if (moduleId == "LOG")
            {
                WriteLog(action, data);
            }
            else if (moduleId == "F0800")
            {
                // For module F0800, msg_keeplive toggles keep-alive only for the exact strings
                // request_keeplive or cancel_keeplive; any other data is ignored.
                if (action == "msg_popup")
                {
                    SmartNoiseCancelledAgent.GetInstance().ShowToastPopupWnd(data);
                }
                else if (action == "msg_keeplive")
                {
                    if (data == "request_keeplive")
                    {
                        LogUtil.Logger.Info($"[OnNoiseCancelledCallback] RequestKeepAlive");
                        SmartNoiseCancelledAgent.GetInstance().ToggleKeepAlive(true);

                    }
                    else if (data == "cancel_keeplive")
                    {
                        LogUtil.Logger.Info($"[OnNoiseCancelledCallback] CancelKeepAlive");
                        SmartNoiseCancelledAgent.GetInstance().ToggleKeepAlive(false);
                    }
                }
                else if (action == "big_data")
                {
                    JObject obj = JObject.Parse(data);
                    if (obj != null && obj.ContainsKey("type") && obj.ContainsKey("key") && obj.ContainsKey("value"))
                    {
                        string type = obj["type"].Value<string>();
                        string key = obj["key"].Value<string>();
                        // The value must convert to an int. For example,
                        // {"type":"t","key":"k","value":3} reports type t with a one-entry
                        // dictionary k = 3.
                        int value = obj["value"].Value<int>();

                        EventBus.Instance.TelemetryLoggerReport(type, new System.Collections.Generic.Dictionary<string, object>()
                        {
                            [key] = value
                        });
                    }
                }
            }
            // Unknown module ids and unmatched actions fall through with an empty reply.
            return result;
        }

        static void WriteLog(string level, string log)
        {
            // For example, action "2" logs as a warning, and an unrecognised level such as "9"
            // logs at Info.
            switch (level)
            {
                case _EVRITRA_LOG_LEVEL_INFO:
                    {
                        LogUtil.Logger.Info(log);
                        break;
                    }
                case _EVRITRA_LOG_LEVEL_DEBUG:
                    {
                        LogUtil.Logger.Debug(log);
                        break;
                    }
                case _EVRITRA_LOG_LEVEL_WARNING:
                    {
                        LogUtil.Logger.Warn(log);
                        break;
                    }
                case _EVRITRA_LOG_LEVEL_TRACE:
                    {
                        LogUtil.Logger.Trace(log);
                        break;
                    }
                case _EVRITRA_LOG_LEVEL_ERROR:
                    {
                        LogUtil.Logger.Error(log);
                        break;
                    }
                default:
                    {
                        LogUtil.Logger.Info(log);
                        break;
                    }
            }
        }

        /// <summary>
        /// Callbacks from the recording plugin are answered with an empty reply and not acted on.
        /// </summary>
        static string OnRecordingCallback(string moduleId, string action, string data)
        {
            return string.Empty;
        }
        #endregion

        #region public property
        public static SENoiseCancelledAgent Instance
        {
            get
            {
                // The lock ensures that concurrent first calls construct the agent, and so
                // initialise both plugins, only once.
                lock (_obj)
                {
                    if (_instance == null)
                    {
                        _instance = new SENoiseCancelledAgent();
                    }

                    return _instance;
                }
            }
        }

        /// <summary>
        /// Sends only to the noise-cancelling wrapper.
        /// </summary>
        public string SyncSendMsg(string action, string data)
        {
            return SENoiseCancellingWrap.Instance.SyncSendMsg(action, data);
        }
        #endregion
    }
}
