/*
 * Turns string payloads from service contract calls into calls on the SmartNoiseCancelledAgent
 * singleton, or on SmartNoiseCancelledAddinTool for the Vantage type, and wraps each result in a
 * Response. A handler logs its payload, parses it as an integer or JSON object where needed,
 * checks ranges for mode values, makes one call and returns a Result response. ErrorCode is
 * Succeed in every response, so the outcome travels only in Payload, most often the text "true" or
 * "false". The class keeps no state of its own; all state sits behind GetInstance.
 */
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;
using Newtonsoft.Json.Linq;
using System;

namespace SmartNoiseCancelledAddin.ContractHandlers
{
    /// <summary>
    /// Every public handler has the same (string, Action&lt;Response&gt;) shape as the
    /// CommandHandler delegate, so each can be bound to it directly.
    /// </summary>
    public class SmartNoiseCancelledResponder
    {
        /// <summary>
        /// The incoming payload is only logged; the result is the agent's status object serialized
        /// by ToJson.
        /// </summary>
        public static Response GetNoiseCancelledStatusCommand(String payload, Action<Response> reportProgress)
        {
            Logger.Info("GetNoiseCancelledStatusCommand " + payload);
            Response response = new Response()
            {
                ErrorCode = (int)ErrorCode.Succeed,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Result
            };

            var noiseCancelItems = SmartNoiseCancelledAgent.GetInstance().GetNoiseCancelledStatus();

            response.Payload = noiseCancelItems.ToJson();

            Logger.Info($"After call SmartNoiseCancelledAgent.GetInstance().GetNoiseCancelledStatus(),response.Payload is{response.Payload}");

            Logger.Info("GetNoiseCancelledStatusCommand end");
            return response;
        }

        /// <summary>
        /// Reports whether the feature can be used, as the lowercase text "true" or "false"; the
        /// payload is only logged.
        /// </summary>
        public static Response GetNoiseCancelledAbilityCommand(String payload, Action<Response> reportProgress)
        {
            Logger.Info("GetNoiseCancelledAbilityCommand " + payload);

            var isCanUse = SmartNoiseCancelledAgent.GetInstance().GetNoiseCancelledAbility();

            Response response = new Response()
            {
                ErrorCode = (int)ErrorCode.Succeed,
                ErrorDesc = "Succeed",

            };

            response.Payload = isCanUse ? "true" : "false";

            response.Type = ResponseType.Result;


            Logger.Info("GetNoiseCancelledAbilityCommand end");
            return response;
        }

        public static Response SetMicrophoneCommand(String payload, Action<Response> reportProgress)
        {
            Logger.Info("SetMicrophoneCommand " + payload);
            // On a non-numeric payload TryParse leaves mode at 0, so the error log below prints
            // mode:0 rather than the raw text.
            var convert = int.TryParse(payload, out int mode);
            var isSuccess = false;
            // Accepted modes are 0 through 4 plus 10: for example "3" and "10" reach the agent,
            // while "5" or "-1" skip it and the payload stays "false".
            if (convert && ((mode > -1 && mode < 5) || mode == 10))
            {
                isSuccess = SmartNoiseCancelledAgent.GetInstance().SetMicrophoneMode(mode);
            }
            else { Logger.Error($"mode:{mode} not support"); }

            // Rejected input still gets ErrorCode Succeed; only Payload "false" tells the caller
            // the mode was not applied.
            Response response = new Response()
            {
                ErrorCode = (int)ErrorCode.Succeed,
                ErrorDesc = "Succeed",

            };

            response.Payload = isSuccess ? "true" : "false";
            response.Type = ResponseType.Result;

            Logger.Info("SetMicrophoneCommand end");
            return response;
        }

        public static Response SetSpeakerCommand(String payload, Action<Response> reportProgress)
        {
            Logger.Info("SetSpeakerCommand " + payload);

            var convert = int.TryParse(payload, out int mode);
            var isSuccess = false;
            // Only 0 and 1 pass; "2" is logged as unsupported, the agent is not called and the
            // payload is "false".
            if (convert && mode > -1 && mode < 2)
            {
                isSuccess = SmartNoiseCancelledAgent.GetInstance().SetSpeakerMode(mode);
            }
            else
            {
                Logger.Error($"mode:{mode} not support");
            }

            Response response = new Response()
            {
                ErrorCode = (int)ErrorCode.Succeed,
                ErrorDesc = "Succeed",

            };

            response.Payload = isSuccess ? "true" : "false";

            response.Type = ResponseType.Result;

            Logger.Info("SetSpeakerCommand end");
            return response;
        }

        /// <summary>
        /// Reads the optional integer keys set_microphone_status, set_speaker_status,
        /// set_enhance_status and reset from a JSON object and forwards all four to the agent in a
        /// single call.
        /// </summary>
        public static Response SceneEventCommand(String payload, Action<Response> reportProgress)
        {
            Logger.Info("SceneEventCommand " + payload);

            // -999 marks a key that was absent from the payload and is passed to the agent
            // unchanged, whereas an absent reset is sent as 0.
            Int32 inMicMode = -999;
            Int32 inSpeakMode = -999;
            Int32 inAiEnhance = -999;
            Int32 resetLevel = 0;

            // Null here means the payload could not be parsed as a JSON object.
            JObject j = ConvertToJson(payload);

            // Comparing the null-conditional result with true treats a null j as a missing key, so
            // an unparseable payload leaves every value at its default instead of throwing.
            if (j?.ContainsKey("set_microphone_status") == true)
            {
                inMicMode = j["set_microphone_status"].Value<Int32>();
            }
            if (j?.ContainsKey("set_speaker_status") == true)
            {
                inSpeakMode = j["set_speaker_status"].Value<Int32>();
            }
            if (j?.ContainsKey("set_enhance_status") == true)
            {
                inAiEnhance = j["set_enhance_status"].Value<Int32>();
            }
            if (j?.ContainsKey("reset") == true)
            {
                resetLevel = j["reset"].Value<Int32>();
            }

            bool isSuccess = false;

            // The agent is called even when nothing was supplied: payload "{}" sends -999, -999,
            // -999, 0.
            isSuccess = SmartNoiseCancelledAgent.GetInstance().SceneSetNoiseParameter(inMicMode, inSpeakMode, inAiEnhance, resetLevel);

            Response response = new Response()
            {
                ErrorCode = (int)ErrorCode.Succeed,
                ErrorDesc = "Succeed",

            };

            response.Payload = isSuccess ? "true" : "false";

            response.Type = ResponseType.Result;

            Logger.Info("SetSpeakerCommand end");
            return response;
        }

        /// <summary>
        /// This and the following voice-id handlers ignore the payload apart from logging and
        /// return the agent's bool as "true" or "false".
        /// </summary>
        public static Response RecordCheckedCommand(String payload, Action<Response> reportProgress)
        {
            Logger.Info("RecordCheckedCommand " + payload);

            var isSuccess = SmartNoiseCancelledAgent.GetInstance().RecordChecked();


            return new Response()
            {
                ErrorCode = (int)ErrorCode.Succeed,
                ErrorDesc = "Succeed",
                Payload = isSuccess ? "true" : "false",
                Type = ResponseType.Result
            };

        }

        public static Response BeginRecordVoiceIdCommand(String payload, Action<Response> reportProgress)
        {
            Logger.Info("BeginRecordVoiceIdCommand " + payload);

            var isSuccess = SmartNoiseCancelledAgent.GetInstance().BeginRecordVoiceId();


            return new Response()
            {
                ErrorCode = (int)ErrorCode.Succeed,
                ErrorDesc = "Succeed",
                Payload = isSuccess ? "true" : "false",
                Type = ResponseType.Result
            };

        }

        public static Response StopRecordVoiceIdCommand(String payload, Action<Response> reportProgress)
        {
            Logger.Info("StopRecordVoiceIdCommand " + payload);

            var isSuccess = SmartNoiseCancelledAgent.GetInstance().StopRecordVoiceId();


            return new Response()
            {
                ErrorCode = (int)ErrorCode.Succeed,
                ErrorDesc = "Succeed",
                Payload = isSuccess ? "true" : "false",
                Type = ResponseType.Result
            };

        }

        public static Response FinshRecordVoiceIdCommand(String payload, Action<Response> reportProgress)
        {
            Logger.Info("FinshRecordVoiceIdCommand " + payload);

            var isSuccess = SmartNoiseCancelledAgent.GetInstance().FinshRecordVoiceId();


            return new Response()
            {
                ErrorCode = (int)ErrorCode.Succeed,
                ErrorDesc = "Succeed",
                Payload = isSuccess ? "true" : "false",
                Type = ResponseType.Result
            };
        }

        public static Response InterruptRecordProcessCommand(String payload, Action<Response> reportProgress)
        {
            Logger.Info("InterruptRecordProcessCommand " + payload);

            var isSuccess = SmartNoiseCancelledAgent.GetInstance().InterruptRecordVocieId();


            return new Response()
            {
                ErrorCode = (int)ErrorCode.Succeed,
                ErrorDesc = "Succeed",
                Payload = isSuccess ? "true" : "false",
                Type = ResponseType.Result
            };
        }

        public static Response SetMeetingModeCommand(String payload, Action<Response> reportProgress)
        {
            Logger.Info("SetMeetingModeCommand " + payload);

            var convert = int.TryParse(payload, out int mode);
            var isSuccess = false;
            // Same 0-or-1 gate as SetSpeakerCommand; a passing value goes to the agent's
            // SetMettingMode.
            if (convert && mode > -1 && mode < 2)
            {
                isSuccess = SmartNoiseCancelledAgent.GetInstance().SetMettingMode(mode);
            }
            else
            {
                Logger.Error($"mode:{mode} not support");
            }


            return new Response()
            {
                ErrorCode = (int)ErrorCode.Succeed,
                ErrorDesc = "Succeed",
                Payload = isSuccess ? "true" : "false",
                Type = ResponseType.Result
            };
        }

        public static Response RemoveVoiceIdCommand(String payload, Action<Response> reportProgress)
        {
            Logger.Info("RemoveVoiceIdCommand " + payload);

            var isSuccess = SmartNoiseCancelledAgent.GetInstance().RemoveVoiceId();



            return new Response()
            {
                ErrorCode = (int)ErrorCode.Succeed,
                ErrorDesc = "Succeed",
                Payload = isSuccess ? "true" : "false",
                Type = ResponseType.Result
            };
        }

        public static Response BeginPlayVoiceIdCommand(String payload, Action<Response> reportProgress)
        {
            Logger.Info("BeginPlayVoiceIdCommand " + payload);


            var isSuccess = SmartNoiseCancelledAgent.GetInstance().BeginPlayVoiceId();

            // bool.ToString yields "True" or "False" with a capital letter, unlike the lowercase
            // literals the other handlers return.
            return new Response()
            {
                ErrorCode = (int)ErrorCode.Succeed,
                ErrorDesc = "Succeed",
                Payload = isSuccess.ToString(),
                Type = ResponseType.Result
            };
        }

        public static Response SetPlayVoiceIdProgressCommand(String payload, Action<Response> reportProgress)
        {
            Logger.Info("SetPlayVoiceIdProgressCommand " + payload);

            var isSuccess = false;
            // A failed parse leaves progress at 0 and skips the agent, so the payload is "false".
            var convert = Int32.TryParse(payload, out var progress);
            if (convert)
            {
                isSuccess = SmartNoiseCancelledAgent.GetInstance().SetPlayVoiceIdProgress(progress);
            }


            Response response = new Response()
            {
                ErrorCode = (int)ErrorCode.Succeed,
                ErrorDesc = "Succeed",

            };

            response.Payload = isSuccess ? "true" : "false";

            response.Type = ResponseType.Result;

            // Logged whether or not the call succeeded, so an unparseable payload still logs "set
            // play position 0s".
            Logger.Info($"set play position {progress}s");

            return response;
        }

        public static Response GetVendorIDCommand(String payload, Action<Response> reportProgress)
        {
            Logger.Info("GetVendorIDCommand " + payload);


            var vendorId = SmartNoiseCancelledAgent.GetInstance().GetVendorID();

            // Payload is the vendor ID as produced by its ToString, not a true/false flag.
            return new Response()
            {
                ErrorCode = (int)ErrorCode.Succeed,
                ErrorDesc = "Succeed",
                Payload = vendorId.ToString(),
                Type = ResponseType.Result
            };
        }

        public static Response SetAutoRecordSwitchCommand(String payload, Action<Response> reportProgress)
        {
            Logger.Info("SetAutoRecordSwitchCommand " + payload);

            var convert = int.TryParse(payload, out int isOpen);
            var isSuccess = false;
            // Any integer is passed through; unlike the mode handlers, no range is checked here.
            if (convert)
            {
                isSuccess = SmartNoiseCancelledAgent.GetInstance().SetAutoRegistSwitch(isOpen);
            }
            else
            {
                Logger.Error($"isOpen:{isOpen} not support");
            }


            return new Response()
            {
                ErrorCode = (int)ErrorCode.Succeed,
                ErrorDesc = "Succeed",
                Payload = isSuccess ? "true" : "false",
                Type = ResponseType.Result
            };
        }

        /// <summary>
        /// Payload carries the agent's IsSMBMechine result as "true" or "false".
        /// </summary>
        public static Response CalcDeviceIsSMBCommand(String payload, Action<Response> reportProgress)
        {
            Logger.Info("CalcDeviceIsSMBCommand " + payload);

            var isSMB = SmartNoiseCancelledAgent.GetInstance().IsSMBMechine();

            return new Response()
            {
                ErrorCode = (int)ErrorCode.Succeed,
                ErrorDesc = "Succeed",
                Payload = isSMB ? "true" : "false",
                Type = ResponseType.Result
            };

        }

        public static Response GetVantageTypeCommand(String payload, Action<Response> reportProgress)
        {
            Logger.Info("GetVantageTypeCommand " + payload);
            // Unlike the other handlers, this queries SmartNoiseCancelledAddinTool instead of the
            // agent, and the payload is the result's ToString.
            var type = SmartNoiseCancelledAddin.Tool.SmartNoiseCancelledAddinTool.GetInstance().GetVantageType();

            return new Response()
            {
                ErrorCode = (int)ErrorCode.Succeed,
                ErrorDesc = "Succeed",
                Payload = type.ToString(),
                Type = ResponseType.Result
            };
        }

        /// <summary>
        /// Returns the parsed object, or null on any exception, including text that parses as JSON
        /// but is not an object.
        /// </summary>
        private static JObject ConvertToJson(string str)
        {
            try
            {
                JObject jObject = JObject.Parse(str);
                return jObject;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes a string value through RegistryHelper with the boolean argument set to true;
        /// exceptions are logged by message only and swallowed, so a caller gets no failure signal.
        /// </summary>
        private static void WriteRegistry(string path, string key, string value)
        {
            try
            {
                new RegistryHelper().WriteValue(path, key, value, true, RegistryValueType.String);
            }
            catch (Exception e)
            {
                Logger.Error($"WriteRegistry error: {e.Message}");
            }
        }
    }
}
