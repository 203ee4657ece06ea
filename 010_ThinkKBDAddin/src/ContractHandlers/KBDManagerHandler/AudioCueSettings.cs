/*
 * Serves the audio-cue requests of the keyboard manager contract: a capability query, a read and a
 * write of per-hotkey cue status, and playback of a list of cues. Each handler deserializes its
 * JSON payload and hands the work to the audio cue agents. It then wraps the agent's answer as
 * serialized JSON in a Response whose ErrorCode is 0 and ErrorDesc "Success", so callers read
 * success or failure from the payload itself. The capability query first asks the device-info
 * service whether the CPU is ARM, and skips the support probe when it is.
 */
using GarneVel;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using ThinkKBDAddin.Entry.Agents;
using ThinkKBDAddin.PayloadTypes;

namespace ThinkKBDAddin.ContractHandlers.KBDManagerHandler
{
    public class AudioCueSettings
    {
        /// <summary>
        /// Returns a JSON array of ints from the base utility agent. On ARM the probe is skipped
        /// and the payload is the empty array "[]". The device-info RPC is made afresh on every
        /// call, with no caching.
        /// </summary>
        public static Response GetCapability(string payload, Action<Response> progressCallback = null)
        {
            BaseUtilityAgent baseUtilityAgent = new BaseUtilityAgent();
            List<int> isSupport = new List<int>();
            if (!isArmMachine())
            {
                isSupport = baseUtilityAgent.IsSupportAudioCues();
            }
            return new Response { Type = ResponseType.Object, Payload = JsonConvert.SerializeObject(isSupport), ErrorCode = 0, ErrorDesc = "Success" };

        }

        /// <summary>
        /// Asks the device-info contract over RPC for the CPU type and treats any type that
        /// contains "arm", compared in lower case, as ARM. Every failure path ends as false,
        /// whether it is a thrown exception or a nonzero ErrorCode, so GetCapability then goes on
        /// to probe support.
        /// </summary>
        private static bool isArmMachine()
        {
            bool result = false;

            try
            {

                RpcClient vantageRpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");

                Request decoudeRequest = new Request
                {
                    Contract = "VantageService.DeviceInfo",
                    Command = "Get-DeviceInfo"
                };
                try
                {
                    Response decoudeResponse = Response.FromJson(vantageRpcClient.MakeRequest(decoudeRequest.ToJson()));

                    if (decoudeResponse.ErrorCode == 0)
                    {
                        CapabilityPayload deviceInfo = JsonConvert.DeserializeObject<CapabilityPayload>(decoudeResponse.Payload);
                        // Example: a type of "ARM64" lowers to "arm64" and matches, while "x64"
                        // does not. A null CPU or Type throws here, and the inner catch turns that
                        // into false.
                        if (deviceInfo.CPU.Type.ToLower().Contains("arm"))
                        {
                            result = true;
                        }
                        else
                        {
                            result = false;
                        }
                    }
                }

                catch
                {
                    result = false;
                }
            
            }
            catch
            {
                result = false;
            }
            return result;
        }
        public static Response GetStatus(string payload, Action<Response> progressCallback = null)
        {

            // The list comes straight from the agent and is serialized as is; the payload argument
            // is not read.
            List<AudioCueAgent.HotkeyAudioCueItem> lstItem = AudioCueAgent.HotkeyAudioCueRegistry.GetAudioCueStatusList();
            return new Response { Type = ResponseType.Object, Payload = JsonConvert.SerializeObject(lstItem), ErrorCode = 0, ErrorDesc = "Success" };

        }
        public static Response SetStatus(string payload, Action<Response> progressCallback = null)
        {
            List<AudioCueAgent.HotkeyAudioCueItem> hotkeyAudioCues = null;
            // A null payload passes a null list through to SetAudioCueStatus, not an empty one.
            if (payload != null)
            {
                hotkeyAudioCues = JsonConvert.DeserializeObject<List<AudioCueAgent.HotkeyAudioCueItem>>(payload);
            }
            bool result = AudioCueAgent.HotkeyAudioCueRegistry.SetAudioCueStatus(hotkeyAudioCues);
            // The agent's boolean becomes the payload, serialized as the JSON literal true or
            // false.
            return new Response { Type = ResponseType.Object, Payload = JsonConvert.SerializeObject(result), ErrorCode = 0, ErrorDesc = "Success" };
        }
        public static Response PlayAudioCues(string payload, Action<Response> progressCallback = null)
        {
            AudioCueAgent.HotkeyAudioCueItem[] hotkeyAudioCues = null;
            if (payload != null)
            {
                // Same null handling as SetStatus, but the payload is read as an array and handed
                // to the speech helper for playback.
                hotkeyAudioCues = JsonConvert.DeserializeObject<AudioCueAgent.HotkeyAudioCueItem[]>(payload);
            }
            bool result = AudioCueAgent.SpeechHelper.PlayAudio(hotkeyAudioCues);
            return new Response { Type = ResponseType.Object, Payload = JsonConvert.SerializeObject(result), ErrorCode = 0, ErrorDesc = "Success" };
        }
    }
}
