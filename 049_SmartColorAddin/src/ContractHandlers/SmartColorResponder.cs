/*
 * Answers host commands by querying and changing color-management state through the singleton
 * SmartColorManagerAgent, and wraps each result in a Response. Each handler logs the call and
 * fills a Response with ErrorCode Succeed and Type Value. It then sets Payload from the agent's
 * output, in several cases picking a single field out of JSON the agent returns. The setter
 * handlers catch parse or agent exceptions and still reply with payload "true". Uninstall reads
 * the current settings and tells the agent to uninstall. It then resets TCON and state for two
 * ColorTypeDetail values and deletes the add-in's color registry key.
 */
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;


namespace SmartColorAddin.ContractHandlers
{
    /// <summary>
    /// Static handlers, one per command, each taking a raw payload string and returning a Response.
    /// </summary>
    public class SmartColorResponder
    {
        public static Response GetAbility(string payload, Action<Response> progressCallback)
        {
            Logger.Info("GetAbility command ");
            Response response = new Response();
            response.ErrorCode = (int)StatusCode.Succeed;
            response.ErrorDesc = StatusCode.Succeed.ToString();
            response.Payload = string.Empty;
            response.Type = ResponseType.Value;

            // The agent's ability string is passed through as the payload without parsing.
            response.Payload = SmartColorManagerAgent.GetInstance().GetAbility();
            Logger.Info(response.Payload);
            return response;

        }

        public static Response GetIs24H2OrLater(string payload, Action<Response> progressCallback)
        {
            Logger.Info("GetIs24H2OrLater command2");
            Response response = new Response();
            response.ErrorCode = (int)StatusCode.Succeed;
            response.ErrorDesc = StatusCode.Succeed.ToString();
            response.Payload = string.Empty;
            response.Type = ResponseType.Value;

            // Only the integer "result" field of the agent's JSON is read: {"result":1} gives
            // payload "true", while {"result":0} or any other number gives "false".
            JObject ss = JObject.Parse(SmartColorManagerAgent.GetInstance().GetIs24H2OrLater());
            response.Payload = ss["result"].ToObject<int>() == 1 ? "true" : "false";
            Logger.Info(response.Payload);
            return response;
        }

        public static Response GetColorManagerState(string payload, Action<Response> progressCallback)
        {
            Logger.Info("GetColorManagerState command ");
            Response response = new Response();
            response.ErrorCode = (int)StatusCode.Succeed;
            response.ErrorDesc = StatusCode.Succeed.ToString();
            response.Payload = string.Empty;
            response.Type = ResponseType.Value;

            JObject json = JObject.Parse(SmartColorManagerAgent.GetInstance().GetColorManagerSettings());
            // Only the "ColorState" field of the settings JSON is returned, whereas
            // GetColorManagerDetails returns the same settings whole.
            response.Payload = json["ColorState"].ToObject<string>();
            Logger.Info(response.Payload);
            return response;
        }
        public static Response GetColorManagerDetails(string payload, Action<Response> progressCallback)
        {
            Logger.Info("GetColorManagerDetails command ");
            Response response = new Response();
            response.ErrorCode = (int)StatusCode.Succeed;
            response.ErrorDesc = StatusCode.Succeed.ToString();
            response.Payload = string.Empty;
            response.Type = ResponseType.Value;
            // The UI_CHECK event is sent before the settings are read, so the read comes after the
            // notification.
            SmartColorManagerAgent.GetInstance().NotifyPluginEvent(PLUGIN_EVENT_TYPE.UI_CHECK);
            string colordetail = SmartColorManagerAgent.GetInstance().GetColorManagerSettings();
            response.Payload = colordetail;
            Logger.Info(response.Payload);
            return response;

        }
        public static Response GetColorManagerType(string payload, Action<Response> progressCallback)
        {
            Logger.Info("GetColorManagerType command ");
            Response response = new Response();
            response.ErrorCode = (int)StatusCode.Succeed;
            response.ErrorDesc = StatusCode.Succeed.ToString();
            response.Payload = string.Empty;
            response.Type = ResponseType.Value;
            JObject json = JObject.Parse(SmartColorManagerAgent.GetInstance().GetColorManagerType());
            // Only the "color_type" field is taken from the agent's JSON.
            response.Payload = json["color_type"].ToString();
            Logger.Info(response.Payload);
            return response;
        }

        public static Response SetColorManagerState(string payload, Action<Response> progressCallback)
        {
            Logger.Info("SetColorManagerStateByUser command ");
            Logger.Info(payload);
            try
            {
                // The payload is parsed as a decimal integer, so "7" becomes 7. A non-numeric
                // payload throws FormatException, which the catch logs, and the agent is then not
                // called.
                int colortype = Convert.ToInt32(payload);

                SmartColorManagerAgent.GetInstance().SetColorManagerState(colortype);
            }
            catch (Exception e)
            {
                Logger.Info("SetColorManagerState Exception " + e.Message);
            }
            // The response is built after the try and reports Succeed with "true" whether or not
            // parsing or the agent call failed.
            Response response = new Response();
            response.ErrorCode = (int)StatusCode.Succeed;
            response.ErrorDesc = StatusCode.Succeed.ToString();
            response.Payload = "true";
            response.Type = ResponseType.Value;
            return response;

        }

        /// <summary>
        /// Parses the payload and calls the agent exactly as SetColorManagerState does; only the
        /// first log text differs.
        /// </summary>
        public static Response SetColorManagerStateByScene(string payload, Action<Response> progressCallback)
        {
            Logger.Info("SetColorManagerStateByScene command ");
            Logger.Info(payload);
            try
            {
                int colortype = Convert.ToInt32(payload);
                SmartColorManagerAgent.GetInstance().SetColorManagerState(colortype);
            }
            catch (Exception e)
            {
                Logger.Info("SetColorManagerState Exception " + e.Message);
            }
            Response response = new Response();
            response.ErrorCode = (int)StatusCode.Succeed;
            response.ErrorDesc = StatusCode.Succeed.ToString();
            response.Payload = "true";
            response.Type = ResponseType.Value;
            return response;
        }

        /// <summary>
        /// Only logs the payload and replies "true"; no agent call is made.
        /// </summary>
        public static Response SetToastNotification(string payload, Action<Response> progressCallback)
        {
            Logger.Info("SetToastNotification command, payload:" + payload);
            Response response = new Response();
            response.ErrorCode = (int)StatusCode.Succeed;
            response.ErrorDesc = StatusCode.Succeed.ToString();
            response.Payload = "true";
            response.Type = ResponseType.Value;
            return response;
        }

        public static Response SwitchDisplayMode2EnbaleColorSync(string payload, Action<Response> progressCallback)
        {
            Logger.Info("SwitchDisplayMode2EnbaleColorSync command, payload:" + payload);
            SmartColorManagerAgent.GetInstance().SwitchDisplayMode2EnableColorSync();
            Response response = new Response();
            response.ErrorCode = (int)StatusCode.Succeed;
            response.ErrorDesc = StatusCode.Succeed.ToString();
            response.Payload = "true";
            response.Type = ResponseType.Value;
            return response;
        }
        public static Response Jump2SystemSettings(string payload, Action<Response> progressCallback)
        {
            Logger.Info("Jump2SystemSettings command, payload:" + payload);
            SmartColorManagerAgent.GetInstance().SwitchDisplayMode2EnableColorSync();
            Response response = new Response();
            response.ErrorCode = (int)StatusCode.Succeed;
            response.ErrorDesc = StatusCode.Succeed.ToString();
            response.Payload = "true";
            response.Type = ResponseType.Value;
            return response;
        }

        public static void Uninstall()
        {
            Logger.Info("Uninstall--" + "Uninstall-begin");
            // Settings are read before UnInstall is called, so the ColorTypeDetail check below
            // uses the values as read at that point.
            string sss = SmartColorManagerAgent.GetInstance().GetColorManagerSettings();
            SmartColorManagerAgent.GetInstance().UnInstall();
            string colortype = JObject.Parse(sss)["ColorTypeDetail"].ToObject<string>();
            Logger.Info("Uninstall ColorTypeDetail:" + colortype);

            // For ColorTypeDetail "111" or "110", the TCON setting is set to "0" and the color
            // state to 7 after the agent uninstall; any other value skips both calls.
            if (colortype == "111" || colortype == "110")
            {
                SmartColorManagerAgent.GetInstance().SetTconSettings("0");
                SmartColorManagerAgent.GetInstance().SetColorManagerState(7);
            }

            try
            {
                // DeleteSubKey throws when the key is missing or still has subkeys; the catch logs
                // the message so uninstall still reaches its end log.
                Registry.CurrentUser.DeleteSubKey(@"SOFTWARE\Evritra\SmartDisplayAddin\Color");
            }
            catch (Exception ex)
            {
                Logger.Info("Delete Color Reg: " + ex.Message);
            }

            Logger.Info("Uninstall--" + "Uninstall-end ");


        }
    }
    /// <summary>
    /// Values run implicitly from 0, so UI_CHECK is 2 and Nvidia_MuxMode_change is 11;
    /// GetColorManagerDetails passes UI_CHECK to NotifyPluginEvent.
    /// </summary>
    public enum PLUGIN_EVENT_TYPE
    {
        DEFAULT = 0,
        NORMAL_SDK_START,
        UI_CHECK,
        ARRIVAL,
        LEAVE,
        DisplayMode_Change,
        S3_S4_RETURN,
        S3_S4_SUSPEND,
        AC_DC_Change,
        ACM_HDR_CHANGE,
        Color_Profile_Change,
        Nvidia_MuxMode_change,

    }
    /// <summary>
    /// Shares names with PLUGIN_EVENT_TYPE but numbers them differently, e.g. UI_CHECK is 9 here
    /// and 2 there, and ARRIVAL is 2 here and 3 there, so the two cannot be swapped by integer
    /// value.
    /// </summary>
    public enum YOGA_MONITOR_EVENT_TYPE
    {
        DEFAULT = 0,
        NORMAL_SDK_START,
        ARRIVAL,
        LEAVE,
        WORKAROUND_ACM_HDR_CHANGE,
        S3_S4_RETURN,
        WORKAROUND_Extend_Duplicate_Change,
        S3_S4_SUSPEND,
        Color_Profile_Change,
        UI_CHECK
    }

}
