/*
 * Maps contract commands to calls on the EarphoneTwsAgent singleton and wraps each result in a
 * Response of type Message. Each handler logs the request payload as a string, and most then pass
 * it (or nothing, or an empty string) to the matching agent method and return the agent's string
 * as Payload. Except for ToastPopupMsgCommand, every handler reports ErrorCode 0 and "Succeed"
 * whatever the agent returned. ToastPopupMsgCommand instead sets its error code from a null check
 * on the payload and from MessagingHelper.QueueMessage's result.
 */
namespace SmartNoiseCancelledAddin.ContractHandlers
{
    using Evritra.VantageService.Utilities.Contract;
    using Evritra.VantageService.Utilities.LogUtil;
    using Evritra.VantageService.Utilities.Messaging;
    using System;
    using Windows.System;

    public class EarphoneTwsResponder
    {
        /// <summary>
        /// Passes the raw payload to the agent's Connect and returns its result as Payload; the
        /// response reports success without inspecting that result.
        /// </summary>
        internal static Response ConnectCommand(String payload, Action<Response> progressCallback)
        {
            Logger.Info("ConnectCommand, Payload: " + payload);
            var data = EarphoneTwsAgent.Instance.Connect(payload);
            var response = new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = data, Type = ResponseType.Message };
            return response;

        }

        /// <summary>
        /// The payload is only logged, never forwarded; the agent's battery string goes back as
        /// Payload and the whole response is logged as well.
        /// </summary>
        internal static Response GetBatteryCommand(String payload, Action<Response> progressCallback)
        {
            Logger.Info("GetBatteryCommand, Payload: " + payload);
            var data = EarphoneTwsAgent.Instance.GetBattery();

            
            var response = new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = data, Type = ResponseType.Message };
            Logger.Info(String.Format("{0},response is : {1}", "GetBatteryCommand", response));
            return response;
        }

        /// <summary>
        /// Like GetBatteryCommand but for the agent's status string; no payload is forwarded.
        /// </summary>
        internal static Response GetStatusCommand(String payload, Action<Response> progressCallback)
        {
            Logger.Info("GetStatusCommand, Payload: " + payload);
            var data = EarphoneTwsAgent.Instance.GetStatus();

            var response = new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = data, Type = ResponseType.Message };
            return response;
        }

        /// <summary>
        /// No parsing or validation happens here; the payload goes unchanged to SetEarphone and its
        /// return value becomes Payload.
        /// </summary>
        internal static Response SetEarphoneCommand(String payload, Action<Response> progressCallback)
        {
            Logger.Info("SetEarphoneCommand, Payload: " + payload);
            var data = EarphoneTwsAgent.Instance.SetEarphone(payload);

            var response = new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = data, Type = ResponseType.Message };
            return response;
        }

        /// <summary>
        /// The agent call returns nothing, so Payload is fixed at the string "0".
        /// </summary>
        internal static Response SimulateLowBatteryCommand(String payload, Action<Response> progressCallback)
        {
            Logger.Info("SimulateLowBatteryCommand, Payload: " + payload);
            EarphoneTwsAgent.Instance.SimulateLowBattery();

            var response = new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = "0", Type = ResponseType.Message };
            return response;
        }

        /// <summary>
        /// Same as SimulateLowBatteryCommand except that the request payload is passed through to
        /// SimulateLowBatteryEx.
        /// </summary>
        internal static Response SimulateLowBatteryCommandEx(String payload, Action<Response> progressCallback)
        {

            Logger.Info("SimulateLowBatteryCommandEx, Payload: " + payload);
            EarphoneTwsAgent.Instance.SimulateLowBatteryEx(payload);

            var response = new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = "0", Type = ResponseType.Message };
            return response;
        }

        /// <summary>
        /// The result depends on two outcomes. A null payload gives ErrorCode 1 with "payload is
        /// null" as Payload. A false return from QueueMessage gives ErrorCode 1 with the payload
        /// echoed, and a true return gives 0. Example: payload "abc" queued successfully returns
        /// (0, "Succeed", "abc").
        /// </summary>
        internal static Response ToastPopupMsgCommand(String payload, Action<Response> progressCallback)
        {
            Logger.Info("ToastPopupMsgCommand, Payload: " + payload);
            Int32 errCode = 0;
            String errDesc = "Succeed";
            String retMsg = payload;
            if (payload != null)
            {
                // QueueMessage receives the payload as its message and null as its second
                // argument; its boolean return alone picks success or failure.
                if (MessagingHelper.QueueMessage(payload,null, "E046963F.EvritraCompanion_k1h2ywk1493x8") == true)
                {
                    Logger.Info("ToastPopupMsg: MessagingHelper.QueueMessage() success,queued by GenericMessagingAddin, and will be display later!!sID = " + payload);

                }
                else
                {
                    errCode = 1;
                    errDesc = "Fail";
                    Logger.Info("ToastPopupMsg: QueueMessage() fail!sID = "+ payload);
                }
            }
            else
            {
                errCode = 1;
                errDesc = "Fail,payload is null!";
                retMsg = "payload is null";
                Logger.Info("ToastPopupMsg: payload is null!");
            }
            var response = new Response { ErrorCode = errCode, ErrorDesc = errDesc, Payload = retMsg, Type = ResponseType.Message };
            return response;
        }

        /// <summary>
        /// The payload is logged and echoed back as Payload, but the agent is always called with an
        /// empty string.
        /// </summary>
        internal static Response FirstBtConnectCommand(String payload, Action<Response> progressCallback)
        {
            Logger.Info("FirstBtConnectCommand, Payload: " + payload);
            Int32 errCode = 0;
            String errDesc = "Succeed";
            String retMsg = payload;
            EarphoneTwsAgent.Instance.FirstConnectPopupActionHandle("");
            var response = new Response { ErrorCode = errCode, ErrorDesc = errDesc, Payload = retMsg, Type = ResponseType.Message };
            return response;
        }

        /// <summary>
        /// Opens the audio page through a protocol URI rather than through the agent.
        /// </summary>
        internal static Response AudioToSettingCommand(String payload, Action<Response> progressCallback)
        {
            Logger.Info("AudioToSettingCommand, Payload: " + payload);
            Int32 errCode = 0;
            String errDesc = "Succeed";
            String retMsg = payload;
            // LaunchUriAsync is not awaited, so the response is returned before the launch
            // finishes and reports success whatever its outcome.
            Launcher.LaunchUriAsync(new Uri("evritra-vantage3:audio"));
            var response = new Response { ErrorCode = errCode, ErrorDesc = errDesc, Payload = retMsg, Type = ResponseType.Message };
            return response;
        }

        /// <summary>
        /// The agent's Boolean becomes a lowercase "true" or "false"; Boolean.ToString would give
        /// "True" or "False" instead.
        /// </summary>
        internal static Response GetEarphoneTWSAbilityCommand(String payload, Action<Response> progressCallback)
        {
            Logger.Info("GetEarphoneTWSAbilityCommand " + payload);

            Boolean EarphoneTWSAbilityStatus = EarphoneTwsAgent.Instance.GetEarphoneTWSAbility();

            Response response = new Response { ErrorCode = 0, ErrorDesc = "Succeed" };
            response.Payload = EarphoneTWSAbilityStatus ? "true" : "false";
            response.Type = ResponseType.Message;

            Logger.Info("GetEarphoneTWSAbilityCommand end");

            return response;
        }

        /// <summary>
        /// Same Boolean-to-lowercase-string mapping as GetEarphoneTWSAbilityCommand, applied to the
        /// tap-to-pair ability.
        /// </summary>
        internal static Response GetTapToPairAbilityCommand(String payload, Action<Response> progressCallback)
        {
            Logger.Info("GetTapToPairAbilityCommand " + payload);

            Boolean TapToPairAbilityStatus = EarphoneTwsAgent.Instance.GetTapToPairAbility();

            Response response = new Response { ErrorCode = 0, ErrorDesc = "Succeed" };
            response.Payload = TapToPairAbilityStatus ? "true" : "false";
            response.Type = ResponseType.Message;
            Logger.Info("GetTapToPairAbilityCommand end");
            return response;
        }

        /// <summary>
        /// Calls the agent twice with the same payload, in order: TapToPairUISendAction supplies
        /// the Payload, then RemindMe2HoursOr24Hours runs before the response is returned.
        /// </summary>
        internal static Response TapToPairUISendActionCommand(String payload, Action<Response> progressCallback)
        {
            Logger.Info("TapToPairUISendActionCommand " + payload);

            String retMsg = EarphoneTwsAgent.Instance.TapToPairUISendAction(payload);
            Response response = new Response() { ErrorCode = 0, ErrorDesc = "Succeed", Payload = retMsg, Type = ResponseType.Message };

            Logger.Info("TapToPairUISendActionCommand end-1");

            // Nothing from this call reaches the caller; the response built above is what gets
            // returned.
            EarphoneTwsAgent.Instance.RemindMe2HoursOr24Hours(payload);

            
            Logger.Info("TapToPairUISendActionCommand end-2");
            return response;
        }

        /// <summary>
        /// The switch value in the payload goes to the agent as is, and the agent's returned string
        /// is passed back unchanged.
        /// </summary>
        internal static Response set_taptopair_switchCommand(String payload, Action<Response> progressCallback)
        {
            Logger.Info("set_taptopair_switchCommand " + payload);

            String retMsg = EarphoneTwsAgent.Instance.set_taptopair_switch(payload);
            Response response = new Response() { ErrorCode = 0, ErrorDesc = "Succeed", Payload = retMsg, Type = ResponseType.Message };

            
            Logger.Info("set_taptopair_switchCommand end");
            return response;
        }

        /// <summary>
        /// Reads the switch without using the payload, which is only logged.
        /// </summary>
        internal static Response get_taptopair_switchCommand(String payload, Action<Response> progressCallback)
        {
            Logger.Info("get_taptopair_switchCommand " + payload);

            String retMsg = EarphoneTwsAgent.Instance.get_taptopair_switch();
            Response response = new Response() { ErrorCode = 0, ErrorDesc = "Succeed", Payload = retMsg, Type = ResponseType.Message };

            Logger.Info("get_taptopair_switchCommand end");

            return response;
        }

        /// <summary>
        /// Forwards the payload to test_taptopair and returns its string as Payload.
        /// </summary>
        internal static Response test_taptopairCommand(String payload, Action<Response> progressCallback)
        {
            Logger.Info("test_taptopairCommand " + payload);

            String retMsg = EarphoneTwsAgent.Instance.test_taptopair(payload);
            Response response = new Response() { ErrorCode = 0, ErrorDesc = "Succeed", Payload = retMsg, Type = ResponseType.Message };

            Logger.Info("test_taptopairCommand end");

            return response;
        }

        /// <summary>
        /// Takes no input; the agent's returned string becomes Payload.
        /// </summary>
        internal static Response force_display_oobe_windowCommand(String payload, Action<Response> progressCallback)
        {
            Logger.Info("force_display_oobe_windowCommand " + payload);

            String retMsg = EarphoneTwsAgent.Instance.force_display_oobe_window();
            Response response = new Response() { ErrorCode = 0, ErrorDesc = "Succeed", Payload = retMsg, Type = ResponseType.Message };

            Logger.Info("force_display_oobe_windowCommand end");

            return response;
        }

        /// <summary>
        /// Reads the adapter switch through the agent; the payload is only logged.
        /// </summary>
        internal static Response get_pcbtadapter_switchCommand(String payload, Action<Response> progressCallback)
        {
            Logger.Info("get_pcbtadapter_switchCommand " + payload);

            String retMsg = EarphoneTwsAgent.Instance.get_pcbtadapter_switch();
            Response response = new Response() { ErrorCode = 0, ErrorDesc = "Succeed", Payload = retMsg, Type = ResponseType.Message };

            Logger.Info("get_pcbtadapter_switchCommand end");

            return response;
        }

        /// <summary>
        /// The payload goes unchanged to set_pcbtadapter_switch, whose return value becomes
        /// Payload.
        /// </summary>
        internal static Response set_pcbtadapter_switchCommand(String payload, Action<Response> progressCallback)
        {
            Logger.Info("set_pcbtadapter_switchCommand " + payload);

            String retMsg = EarphoneTwsAgent.Instance.set_pcbtadapter_switch(payload);
            Response response = new Response() { ErrorCode = 0, ErrorDesc = "Succeed", Payload = retMsg, Type = ResponseType.Message };

            Logger.Info("set_pcbtadapter_switchCommand end");

            return response;
        }

        /// <summary>
        /// Takes no input from the payload and reports success with whatever string
        /// lauch_smart_connect returns.
        /// </summary>
        internal static Response lauch_smart_connectCommand(String payload, Action<Response> progressCallback)
        {
            Logger.Info("lauch_smart_connectCommand " + payload);

            String retMsg = EarphoneTwsAgent.Instance.lauch_smart_connect();
            Response response = new Response() { ErrorCode = 0, ErrorDesc = "Succeed", Payload = retMsg, Type = ResponseType.Message };

            Logger.Info("lauch_smart_connectCommand end");

            return response;
        }

        /// <summary>
        /// As in FirstBtConnectCommand, the payload is only logged and the agent receives an empty
        /// string; the agent's returned string becomes Payload.
        /// </summary>
        internal static Response DeletePostOOBEQuietPeriodTSCommand(String payload, Action<Response> progressCallback)
        {
            Logger.Info("DeletePostOOBEQuietPeriodTSCommand " + payload);

            String retMsg = EarphoneTwsAgent.Instance.DeletePostOOBEQuietPeriodTS("");
            Response response = new Response() { ErrorCode = 0, ErrorDesc = "Succeed", Payload = retMsg, Type = ResponseType.Message };

            Logger.Info("DeletePostOOBEQuietPeriodTSCommand end");

            return response;
        }
    }
}
