/*
 * Answers Dolby Vision contract requests by mapping each command string to an RPC helper call and
 * returning the result JSON-serialized in a Response. The helper methods are asynchronous, so each
 * query wraps its call in Task.Run and blocks on Result. That makes HandleCommand synchronous, and
 * an RPC fault reaches whoever called it as an AggregateException, since nothing here catches it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Threading.Tasks;


namespace DolbyAccessAddin.ContractHandlers.DolbyVision
{
    public class DolbyVisionResponder
    {
        public static Response HandleCommand(Request request, Action<Response> reportProgress, bool bManualTesting = false)
        {
            // Starts as success with an empty payload; only the default branch changes the error
            // fields.
            var response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Undefined
            };

            switch (request.Command)
            {
                case "Get-Capability":
                    List<string> modeList = GetCapability();
                    response.Payload = JsonConvert.SerializeObject(modeList);
                    break;
                case "Get-ActiveMode":
                    // A null mode from the helper serializes as the JSON literal null.
                    response.Payload = JsonConvert.SerializeObject(GetActiveMode());
                    break;
                case "Set-ActiveMode":
                    // The result serializes as "true" or "false".
                    response.Payload = JsonConvert.SerializeObject(SetActiveMode(request.Payload));
                    break;
                default:
                    response.ErrorCode = 404;
                    response.ErrorDesc = "CommandNotSupported";
                    break;
            }

            return response;
        }

        public static List<string> GetCapability()
        {
            LogUtil.Logger.Info("dolby vision Get Capability");
            List<string> rt = Task.Run(async () =>
            {
                // An unavailable device yields an empty list, serialized as [], rather than an
                // error.
                if (!await DolbyVisionRPCHelper.GetIsDolbyVisionAvaliable())
                    return new List<string>();

                return await GetSupportedModeList();
            }).Result;

            return rt;
        }

        static async Task<List<string>> GetSupportedModeList()
        {
            LogUtil.Logger.Info("dolby vision GetSupportedModeList");
            return (await DolbyVisionRPCHelper.GetAvaliableModes()).ToList();
        }
        static DolbyVisionMode? GetActiveMode()
        {
            LogUtil.Logger.Info("DolbyVisionRPCHelper.GetActiveMode");
            return Task.Run(async () =>
            {
                return await DolbyVisionRPCHelper.GetActiveMode();
            }).Result;
        }

        static bool SetActiveMode(string payload)
        {
            LogUtil.Logger.Info("DolbyVisionRPCHelper.SetActiveMode");
            bool result = Task.Run(async () =>
            {
                // The payload is the mode's integer value as text, so "2" becomes
                // (DolbyVisionMode)2. Convert.ToInt32 turns a null payload into 0 and throws
                // FormatException on non-numeric text, and the enum cast does not check that the
                // number names a defined mode.
                return await DolbyVisionRPCHelper.SetActiveMode((DolbyVisionMode)Convert.ToInt32(payload));
            }).Result;
            return result;
        }
    }
}
