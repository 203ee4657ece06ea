/*
 * Routes each incoming request to its handler by contract name, then by command name.
 * ContractHandlerMap gives each contract its own command table. HandleRequest looks up both keys
 * and calls the matching CommandHandler with the request payload and the progress callback. A
 * missing entry or a thrown exception becomes an error Response instead of propagating.
 */
using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities;
using SmartDisplayAddin.ContractHandlers;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace SmartDisplayAddin.Entry.Dispatcher
{
    public static class RequestDispatcher
    {
        /// <summary>
        /// Two-level table: contract name maps to a command table, and command name maps to a
        /// handler. Command names differ in style across contracts ("GetAbility", "get_arr",
        /// "Get-RecoveryStatus") and must match exactly, because the default string comparer is
        /// case-sensitive and ordinal. "GetAbility" appears under two contracts without clashing,
        /// because each contract has its own inner dictionary. A duplicate key inside one
        /// initializer makes Add throw while the static field initializes, so the type would fail
        /// to load.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap = new Dictionary<string, Dictionary<string, CommandHandler>>
        {
            {"Vantage.SmartEnginePerformance", new Dictionary<string, CommandHandler>
                    {
                        { "GetAbility", SmartDisplayAddin.ContractHandlers.SmartDispalyResponder.GetAbility},
                        { "SetOCState", SmartDisplayAddin.ContractHandlers.SmartDispalyResponder.SetOCState},
                        { "GetOCState", SmartDisplayAddin.ContractHandlers.SmartDispalyResponder.GetOCState},

                        { "SetSRState", SmartDisplayAddin.ContractHandlers.SmartDispalyResponder.SetSRState},
                        { "GetSRState", SmartDisplayAddin.ContractHandlers.SmartDispalyResponder.GetSRState},
                        { "GetSupportXPower", SmartDisplayAddin.ContractHandlers.SmartDispalyResponder.GetSupportXPower},
                        { "GetITSPowerMode", SmartDisplayAddin.ContractHandlers.SmartDispalyResponder.GetITSPowerMode},
                        { "GetIsSMBMachine", SmartDisplayAddin.ContractHandlers.SmartDispalyResponder.GetIsSMBMachine},
                    }
            },

            {"Vantage.SmartWireless", new Dictionary<string, CommandHandler>
                    {
                        { "Get-RecoveryStatus", SmartWirelessAddin.ContractHandlers.SmartWirelessResponder.GetRecoveryStatusCommand},
                        { "Set-RecoveryStatus", SmartWirelessAddin.ContractHandlers.SmartWirelessResponder.SetRecoveryStatusCommand},
                        { "Do-DiagnoseAndFix", SmartWirelessAddin.ContractHandlers.SmartWirelessResponder.DoDiagnoseAndFixCommand},
                        { "Get-DiagnoseAndFixStatus", SmartWirelessAddin.ContractHandlers.SmartWirelessResponder.GetDiagnoseAndFixStatusCommand},
                        { "Do-RevokeAction", SmartWirelessAddin.ContractHandlers.SmartWirelessResponder.DoRevokeActionCommand},
                        { "Start-GameTool", SmartWirelessAddin.ContractHandlers.SmartWirelessResponder.StartGameTool},
                        { "Get-SwitchStatus", SmartWirelessAddin.ContractHandlers.SmartWirelessResponder.GetSwitchStatusCommand},
                        { "Set-SwitchStatus", SmartWirelessAddin.ContractHandlers.SmartWirelessResponder.SetSwitchStatusCommand},
                        { "Set-EnableSwitch", SmartWirelessAddin.ContractHandlers.SmartWirelessResponder.SetEnableSwitchCommand},
                        { "Get-WifiQuality", SmartWirelessAddin.ContractHandlers.SmartWirelessResponder.GetWifiQualityCommand },
                        { "Get-BoostAbility", SmartWirelessAddin.ContractHandlers.SmartWirelessResponder.GetBoostAbilityCommand},
                        { "Get-BoostStatus", SmartWirelessAddin.ContractHandlers.SmartWirelessResponder.GetBoostStatusCommand},
                        { "Set-BoostStatus", SmartWirelessAddin.ContractHandlers.SmartWirelessResponder.SetBoostStatusCommand},
                        { "Get-WinAppList", SmartWirelessAddin.ContractHandlers.SmartWirelessResponder.GetWinAppListCommand},
                        { "Get-BoostAppList", SmartWirelessAddin.ContractHandlers.SmartWirelessResponder.GetBoostAppListCommand},
                        { "Get-AppIcon", SmartWirelessAddin.ContractHandlers.SmartWirelessResponder.GetAppIconCommand},
                        { "Set-BoostApp", SmartWirelessAddin.ContractHandlers.SmartWirelessResponder.SetBoostAppCommand},
                        { "Get-BoostAppTime", SmartWirelessAddin.ContractHandlers.SmartWirelessResponder.GetBoostAppTimeCommand},
                        { "Get-AutoBoostStatus", SmartWirelessAddin.ContractHandlers.SmartWirelessResponder.GetAutoBoostStatusCommand},
                        { "Set-AutoBoostStatus", SmartWirelessAddin.ContractHandlers.SmartWirelessResponder.SetAutoBoostStatusCommand},
                        { "Get-AutoBoostAppList", SmartWirelessAddin.ContractHandlers.SmartWirelessResponder.GetAutoBoostAppListCommand},
                    }
            },

            {"Vantage.SmartEngineCamera", new Dictionary<string, CommandHandler>
                    {
                        { "GetCameraAbility", SmartDisplayAddin.ContractHandlers.SECameraResponder.GetCameraAbility},
                        { "GetCameraState", SmartDisplayAddin.ContractHandlers.SECameraResponder.GetCameraState},
                        { "SetGlareState", SmartDisplayAddin.ContractHandlers.SECameraResponder.SetGlareState},
                        { "SetAvatarState", SmartDisplayAddin.ContractHandlers.SECameraResponder.SetAvatarState},
                    }
            },

            {"Vantage.SmartEngineAdaptiveRefreshRate", new Dictionary<string, CommandHandler>
                {
                    { "GetAbility", SmartDisplayAddin.ContractHandlers.SEARRResponder.GetAbility},
                    { "get_arr", SmartDisplayAddin.ContractHandlers.SEARRResponder.get_arr},
                    { "set_arr", SmartDisplayAddin.ContractHandlers.SEARRResponder.set_arr},
                }},
        };

        /// <summary>
        /// The handler's own Response is returned as is. The dispatcher adds only the not-supported
        /// and exception responses.
        /// </summary>
        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                LogUtil.Logger.Info("HandleRequest - start");
                // Both keys must be present. An unknown contract and an unknown command under a
                // known contract give the same result.
                if (ContractHandlerMap.ContainsKey(req.Contract) && ContractHandlerMap[req.Contract].ContainsKey(req.Command))
                    return ContractHandlerMap[req.Contract][req.Command](req.Payload, progressCallback);
                else
                    return new Response() { ErrorDesc = req.Contract + "-" + req.Command + " is not supported", ErrorCode = 404, Type = ResponseType.Success };
            }
            catch (Exception e)
            {
                // Any exception from lookup or from a handler is caught here. The response carries
                // the exception's HResult and message, and Type keeps its default value.
                return new Response() { ErrorCode = e.HResult, ErrorDesc = e.Message };
            }
        }
    }
}
