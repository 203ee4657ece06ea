/*
 * Routes each contract request to a handler through a two-level table keyed by contract name and
 * then by command name. Each matching handler gets the request payload and the optional progress
 * callback and returns the Response itself. An unknown contract or command gives a 404 Invalid
 * response. Any exception, whether from the lookup or from a handler, is logged and turned into an
 * error response, so no exception reaches the host.
 */
using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities.Contract;
using SmartNoiseCancelledAddin.ContractHandlers;
using SmartNoiseCancelledAddin.Entry.Reflection;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace SmartNoiseCancelledAddin.Entry.Dispatcher;

public static class RequestDispatcher
{
    /// <summary>
    /// The table is built once in the type initializer with the default comparer, so contract and
    /// command names are case-sensitive and must match the caller's strings exactly, mixed naming
    /// styles included. A duplicate key here would make the initializer throw the first time the
    /// class is used. HandleRequest only reads the table.
    /// </summary>
    public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap = new()
    {
        {
            "Vantage.SmartNoiseCancelledAddin", new Dictionary<string, CommandHandler>
            {
                { "GetNoiseCancelledAbility", SmartNoiseCancelledResponder.GetNoiseCancelledAbilityCommand },
                { "GetNoiseCancelledStatus", SmartNoiseCancelledResponder.GetNoiseCancelledStatusCommand },
                { "SetMicrophoneStatus", SmartNoiseCancelledResponder.SetMicrophoneCommand },
                { "SetSpeakerStatus", SmartNoiseCancelledResponder.SetSpeakerCommand },
                { "SceneEvent", SmartNoiseCancelledResponder.SceneEventCommand },
                { "SetMeetingStatus", SmartNoiseCancelledResponder.SetMeetingModeCommand },
                { "RecordStatusCheck", SmartNoiseCancelledResponder.RecordCheckedCommand },
                { "InterruptRecordVoiceId", SmartNoiseCancelledResponder.InterruptRecordProcessCommand },
                { "BeginRecordVoiceId", SmartNoiseCancelledResponder.BeginRecordVoiceIdCommand },
                { "StopRecordVoiceId", SmartNoiseCancelledResponder.StopRecordVoiceIdCommand },
                { "FinishRecordVoiceId", SmartNoiseCancelledResponder.FinshRecordVoiceIdCommand },
                { "RemoveVoiceId", SmartNoiseCancelledResponder.RemoveVoiceIdCommand },
                { "BeginPlayVoiceId", SmartNoiseCancelledResponder.BeginPlayVoiceIdCommand },
                { "SetPlayVoiceIdProgress", SmartNoiseCancelledResponder.SetPlayVoiceIdProgressCommand },
                { "GetVendorID", SmartNoiseCancelledResponder.GetVendorIDCommand },
                { "SetAutoRecordSwitch", SmartNoiseCancelledResponder.SetAutoRecordSwitchCommand }
            }
        },
        {
            "Vantage.SmartEngine.EarphoneTWS", new Dictionary<string, CommandHandler>
            {
                { "Connect", EarphoneTwsResponder.ConnectCommand },
                { "GetStatus", EarphoneTwsResponder.GetStatusCommand },
                { "GetBattery", EarphoneTwsResponder.GetBatteryCommand },
                { "SetEarphone", EarphoneTwsResponder.SetEarphoneCommand },
                { "SimulateLowBattery", EarphoneTwsResponder.SimulateLowBatteryCommand },
                { "SimulateLowBatteryEx", EarphoneTwsResponder.SimulateLowBatteryCommandEx },
                { "ToastPopupMsg", EarphoneTwsResponder.ToastPopupMsgCommand },
                { "FirstBtConnect", EarphoneTwsResponder.FirstBtConnectCommand },
                { "AudioToSetting", EarphoneTwsResponder.AudioToSettingCommand },
                { "GetEarphoneTWSAbility", EarphoneTwsResponder.GetEarphoneTWSAbilityCommand },
                { "TapToPairUISendAction", EarphoneTwsResponder.TapToPairUISendActionCommand },
                { "GetTapToPairAbility", EarphoneTwsResponder.GetTapToPairAbilityCommand },
                { "set_taptopair_switch", EarphoneTwsResponder.set_taptopair_switchCommand },
                { "get_taptopair_switch", EarphoneTwsResponder.get_taptopair_switchCommand },
                { "test_taptopair", EarphoneTwsResponder.test_taptopairCommand },
                {
                    "force_display_oobe_window", EarphoneTwsResponder.force_display_oobe_windowCommand
                },
                {
                    "get_pcbtadapter_switch", EarphoneTwsResponder.get_pcbtadapter_switchCommand
                },
                {
                    "set_pcbtadapter_switch", EarphoneTwsResponder.set_pcbtadapter_switchCommand
                },
                { "lauch_smart_connect", EarphoneTwsResponder.lauch_smart_connectCommand },
                { "DeletePostOOBEQuietPeriodTS", EarphoneTwsResponder.DeletePostOOBEQuietPeriodTSCommand }
            }
        }
    };

    /// <summary>
    /// progressCallback defaults to null and is passed through unchanged, so handlers must accept a
    /// null callback.
    /// </summary>
    public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
    {
        try
        {
            // Both levels must contain the key before the handler is invoked. For example,
            // contract "Vantage.SmartEngine.EarphoneTWS" with command "Foo" passes the first
            // check, fails the second, and returns "Vantage.SmartEngine.EarphoneTWS-Foo is not
            // supported". A null Contract makes ContainsKey throw ArgumentNullException, which the
            // catch below turns into an error response.
            if (ContractHandlerMap.ContainsKey(req.Contract) &&
                ContractHandlerMap[req.Contract].ContainsKey(req.Command))
                return ContractHandlerMap[req.Contract][req.Command](req.Payload, progressCallback);

            return new Response
            {
                ErrorDesc = req.Contract + "-" + req.Command + " is not supported",
                ErrorCode = 404,
                Type = ResponseType.Invalid
            };
        }
        catch (Exception ex)
        {
            // The exception's HResult becomes ErrorCode, so callers see the runtime's negative
            // error code rather than an HTTP-style number. Type is not set here, unlike in the 404
            // response.
            LogUtil.Logger.Error(ex.ToString());
            return new Response { ErrorCode = ex.HResult, ErrorDesc = ex.Message };
        }
    }
}
