/*
 * Answers the three Qualcomm.Audio commands by switching on the command name and turning each one
 * into a string payload. Each helper gets the shared mic client through
 * QualcommMicClient.GetInstanceAsync, runs its async work on a thread-pool task and blocks on
 * Result, so callers stay synchronous. An exception is logged and becomes a null payload, or false
 * for Set-Status, instead of propagating.
 */
using DolbyAccessAddin.PayloadTypes;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DolbyAccessAddin.ContractHandlers.QualcommAudio
{
    class QualcommAudioResponder
    {
        public static Response HandleCommand(Request request, Action<Response> reportProgress, bool bManualTesting = false)
        {
            // The response starts as a success with an empty payload. Only the unknown-command
            // branch changes ErrorCode, so a failing helper still reports 0 along with a null or
            // "False" payload.
            Response resp = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.ACTION
            };

            switch (request.Command)
            {
                case "Get-Capability":
                    resp.Payload = GetQualcommCapability();
                    break;
                case "Get-Status":
                    resp.Payload = GetStatus();
                    break;
                case "Set-Status":
                    // bool.ToString gives "True" or "False", so this payload is a capitalised word
                    // rather than JSON.
                    resp.Payload = SetStatus(request.Payload).ToString();
                    break;
                default:
                    // Reached only when this is called outside RequestDispatcher, because that map
                    // forwards just these three commands here.
                    resp.ErrorCode = 404;
                    resp.ErrorDesc = "CommandNotSupported";
                    break;

            }

            return resp;
        }

        public static string GetQualcommCapability()
        {
            string result = null;
            try
            {
                // Task.Run moves the async chain onto the thread pool before Result blocks, so the
                // awaits inside resume on pool threads and not on the blocked caller's context.
                var resp = Task.Run(async () =>
                {
                    var Mic = await QualcommMicClient.GetInstanceAsync();
                    // This is awaited before any flag is read, so all seven entries below are
                    // taken after the availability check completes.
                    await Mic.CheckModuleAvailablility();
                    var capabilityList = new CapabilityList();
                    // Each flag becomes a string entry. For example, true gives
                    // {"key":"IsSupport","value":"True"}.
                    capabilityList.Items.Add(new Capability() { Key = "IsSupport", Value = Mic.IsSupport.ToString() });
                    capabilityList.Items.Add(new Capability() { Key = "IsVESupport", Value = Mic.IsVESupport.ToString() });
                    capabilityList.Items.Add(new Capability() { Key = "IsKSSupport", Value = Mic.IsKSSupport.ToString() });
                    capabilityList.Items.Add(new Capability() { Key = "IsBFSupport", Value = Mic.IsBFSupport.ToString() });
                    capabilityList.Items.Add(new Capability() { Key = "IsFFPSupport", Value = Mic.IsFFPSupport.ToString() });
                    capabilityList.Items.Add(new Capability() { Key = "IsIVSupport", Value = Mic.IsIVSupport.ToString() });
                    capabilityList.Items.Add(new Capability() { Key = "IsNormalSupport", Value = Mic.IsNormalSupport.ToString() });
                    var capabilityResponse = new CapabilityResponse() { List = capabilityList };
                    return capabilityResponse.ToJson();
                });
                // Result blocks until the task ends. A fault arrives as an AggregateException,
                // which the catch below handles.
                return resp.Result;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Got exception. ErrMsg: " + ex.Message);
            }

            // Reached only after an exception, and it gives the caller a null payload.
            return result;
        }

        public static string GetStatus()
        {
            string result = null;
            try
            {
                var resp = Task.Run(async () =>
                {
                    var Mic = await QualcommMicClient.GetInstanceAsync();
                    // The status is fetched before the three Is*Enabled flags and BFMode are read
                    // below.
                    await Mic.GetStatusAsync();
                    var capabilityList = new CapabilityList();
                    capabilityList.Items.Add(new Capability() { Key = "IsVEEnabled", Value = Mic.IsVEEnabled.ToString() });
                    capabilityList.Items.Add(new Capability() { Key = "IsKSEnabled", Value = Mic.IsKSEnabled.ToString() });
                    capabilityList.Items.Add(new Capability() { Key = "IsBFEnabled", Value = Mic.IsBFEnabled.ToString() });
                    // BFMode is passed through without conversion, unlike the boolean flags, which
                    // are turned into strings.
                    capabilityList.Items.Add(new Capability() { Key = "BFMode", Value = Mic.BFMode });
                    var capabilityResponse = new CapabilityResponse() { List = capabilityList };
                    return capabilityResponse.ToJson();
                });
                return resp.Result;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Got exception. ErrMsg: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Passes the raw request payload to the mic client without parsing it and returns the
        /// client's boolean result. It returns false if getting the client or the call itself
        /// throws.
        /// </summary>
        public static bool SetStatus(string payload)
        {
            bool result = false;
            try
            {
                var resp = Task.Run(async () =>
                {
                    var Mic = await QualcommMicClient.GetInstanceAsync();
                    var ret = await Mic.SetStatusAsync(payload);
                    return ret;
                });
                return resp.Result;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Got exception. ErrMsg: " + ex.Message);
            }

            return result;
        }
    }
}
