/*
 * Routes each incoming request to a handler using two keys from the static ContractHandlerMap:
 * first the contract name, then the command name. Every registered entry points to its responder's
 * single HandleCommand. That method receives the whole request, so it must branch on the command
 * itself. Unknown pairs get a 404 response marked COMPLETED, and any exception becomes a response
 * carrying the exception's HResult and message.
 */
using Evritra.VantageService.Utilities.Contract;
using MultimediaAddin.ContractHandlers.AppScenario;
using MultimediaAddin.ContractHandlers.Camera;
using MultimediaAddin.ContractHandlers.Microphone;
using MultimediaAddin.ContractHandlers.Support;
using System;
using System.Collections.Generic;
using MultimediaAddin.ContractHandlers.Dolby;
using Evritra.Modern.Contracts.AppScenario;
using MultimediaAddin.ContractHandlers.CleanSound;

namespace MultimediaAddin.Entry
{
    public static class RequestDispatcher
    {
        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                // Both levels must match. The dictionaries use the default ordinal, case-sensitive
                // string keys, so "get-capability" is not found. A null Contract makes ContainsKey
                // throw ArgumentNullException, and a null req throws NullReferenceException; both
                // become an error response below.
                if (ContractHandlerMap.ContainsKey(req.Contract) && ContractHandlerMap[req.Contract].ContainsKey(req.Command))
                {
                    // the return Response object indicates whether the request is handled successfully. Response.ReturnValue may not be null 
                    return ContractHandlerMap[req.Contract][req.Command](req, progressCallback);
                }
                else
                {
                    // For example, contract SystemManagement.Camera with command
                    // Get-MicMuteCapability gives ErrorDesc
                    // "SystemManagement.Camera-Get-MicMuteCapability is not supported" and
                    // ErrorCode 404. That command is registered only under SystemManagement.Audio.
                    return new Response
                    {
                        ErrorDesc = req.Contract + "-" + req.Command + " is not supported",
                        ErrorCode = 404,
                        Type = ResponseType.COMPLETED
                    };
                }
            }
            catch (Exception ex)
            {
                // Type is not set here, unlike the COMPLETED of the unsupported case. ErrorCode
                // carries the exception's HResult.
                return new Response
                {
                    ErrorCode = ex.HResult,
                    ErrorDesc = ex.Message
                };
            }
        }

        /// <summary>
        /// Every map entry must match this signature. progressCallback is optional and is passed
        /// through unchanged from HandleRequest.
        /// </summary>
        public delegate Response CommandHandler(Request request, Action<Response> progressCallback = null);

        /// <summary>
        /// Outer keys are contract names and inner keys are command names. Command names repeat
        /// across contracts and resolve independently. Get-Capability goes to MicrophoneResponder,
        /// CameraResponder, CleanSoundResponder or DolbyResponder depending on the contract, and
        /// Get-AudioProfileState splits between CleanSoundResponder and DolbyResponder the same
        /// way. A new command must be added here and handled in the responder's HandleCommand; a
        /// command missing here gets a 404 even if the responder handles it. The app scenario entry
        /// takes its contract and command names from AppScenarioContractConstants.
        /// </summary>
        public readonly static Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap =
            new Dictionary<string, Dictionary<string, CommandHandler>>
            {
                ["SystemManagement.Audio"] = new Dictionary<string, CommandHandler>()
                {
                    ["Get-Capability"] = MicrophoneResponder.HandleCommand,
                    ["Get-MicrophoneSettings"] = MicrophoneResponder.HandleCommand,
                    ["Set-MicrophoneSettings"] = MicrophoneResponder.HandleCommand,
                    ["AppPromotionSet"] = MicrophoneResponder.HandleCommand,
                    ["Get-MicMuteCapability"] = MicrophoneResponder.HandleCommand,
                    ["LaunchSettingPanel"] = MicrophoneResponder.HandleCommand
                },

                ["SystemManagement.Camera"] = new Dictionary<string, CommandHandler>()
                {
                    ["Get-Camera-Privacy"] = CameraResponder.HandleCommand,
                    ["Set-Camera-Privacy"] = CameraResponder.HandleCommand,
                    ["Get-CameraBGBlurSettings"] = CameraResponder.HandleCommand,
                    ["Set-CameraBGBlurSettings"] = CameraResponder.HandleCommand,
                    ["Get-Capability"] = CameraResponder.HandleCommand,
                    ["Get-CameraPermission"] = CameraResponder.HandleCommand,
                    ["Handle-AppUninstall"] = CameraResponder.HandleCommand
                },

                ["SystemManagement.CleanSound"] = new Dictionary<string, CommandHandler>()
                {
                    ["Get-Capability"] = CleanSoundResponder.HandleCommand,
                    ["Get-AudioProfileState"] = CleanSoundResponder.HandleCommand,
                    ["Get-AudioProfileStateChange"] = CleanSoundResponder.HandleCommand,
                    ["Set-AudioProfileState"] = CleanSoundResponder.HandleCommand,
                    ["Get-CleanSoundConnection"] = CleanSoundResponder.HandleCommand,
                    ["Reset-AudioProfile"] = CleanSoundResponder.HandleCommand
                },
                ["SystemManagement.AudioProfile"] = new Dictionary<string, CommandHandler>()
                {
                    ["Get-Capability"] = DolbyResponder.HandleCommand,
                    ["Get-AudioProfileState"] = DolbyResponder.HandleCommand,
                    ["Get-AudioProfileStateChange"] = DolbyResponder.HandleCommand,
                    ["Set-AudioProfileState"] = DolbyResponder.HandleCommand,
                    ["Get-CapabilityMetrics"] = DolbyResponder.HandleCommand,
                    ["Get-DolbyConnection"] = DolbyResponder.HandleCommand
                },
                [AppScenarioContractConstants.Get.EvritraAppScenarioPluginContractName] = new Dictionary<string, CommandHandler>()
                {
                    [AppScenarioContractConstants.Get.CommandNameGetFeatureStatus] = AppScenarioResponder.HandleCommand,         //Get feature status
                    [AppScenarioContractConstants.Get.CommandNameSetFeatureStatus] = AppScenarioResponder.HandleCommand,        //Set feature status
                },
                ["SystemManagement.SupportSchedule"] = new Dictionary<string, CommandHandler>()
                {
                    ["Set-HealthReportSchedule"] = SupportScheduleResponder.HandleCommand,
                    ["Get-HealthReportSchedule"] = SupportScheduleResponder.HandleCommand,
                    ["Delete-HealthReportSchedule"] = SupportScheduleResponder.HandleCommand,

                    ["Get-WarrantyInfoScheduleInfo"] = SupportScheduleResponder.HandleCommand,
                    ["Get-BatteryWarrantyScheduleInfo"] = SupportScheduleResponder.HandleCommand,
                    ["Get-SmartAllOrdersScheduleInfo"] = SupportScheduleResponder.HandleCommand,
                    ["Get-HardwareScanInfoScheduleInfo"] = SupportScheduleResponder.HandleCommand,
                    ["Get-SUUpdateScheduleInfo"] = SupportScheduleResponder.HandleCommand,
                    ["Get-SecurityInformationScheduleInfo"] = SupportScheduleResponder.HandleCommand,
                    ["Get-WiFiSecurityScheduleInfo"] = SupportScheduleResponder.HandleCommand,
                    ["Get-BatteryInfo"] = SupportScheduleResponder.HandleCommand
                }
            };
    }
}
