/*
 * Answers a capability query by asking the backlight agent whether normal and automatic keyboard
 * backlight control are supported. Each answer is returned as a key with a "True" or "False" value
 * in a JSON capability list. The handler calls a list builder, which runs the two probes in order,
 * and each probe builds its own agent over the shared HIDKeyboardControl instance. A probe returns
 * false only when it throws, and its entry is then left out, so the list holds zero, one or two
 * items. An unsupported feature still appears in the list, with the value "False".
 */
using System;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using ThinkKeyboardAddin.PayloadTypes;
using ThinkKeyboardAddin.Entry.Dispatcher;

using Keyboard_Core.Interfaces;

namespace ThinkKeyboardAddin.ContractHandlers
{
    public static class GetCapabilityCommand
    {
        public static readonly CommandHandler Handle = Handler;

        public static Response Handler(string payload, System.Action<Response> progressCallback = null)
        {
            var response = new Response();
            try
            {
                var capabilityList = new ThinkKeyboardAddin.PayloadTypes.CapabilityList();
              
                    // The builder returns false only when its own code throws, so even an empty
                    // list counts as success and is sent with ErrorDesc set.
                    if (GetBacklightCapabilityList(out capabilityList))
                    {
                        var comboResponse = new ThinkKeyboardAddin.PayloadTypes.CapabilityResponse
                        {
                            List = capabilityList
                        };

                        response.Payload = comboResponse.ToJson();
                        response.ErrorDesc = "Success";
                    }
                    else
                    {
                        // Here NoCapability means the list could not be built, and no payload is
                        // set.
                        response.ErrorCode = (int)ErrorCodeType.NoCapability;
                    }
            }
            catch (Exception)
            {
                // An exception from building or serializing the response ends as Unknown, with no
                // payload.
                response.ErrorCode = (int)ErrorCodeType.Unknown;
            }
            return response;
        }

        private static bool GetBacklightCapabilityList(out ThinkKeyboardAddin.PayloadTypes.CapabilityList capbilityList)
        {
            bool result = true;
            try
            {
                capbilityList = new ThinkKeyboardAddin.PayloadTypes.CapabilityList();
                ThinkKeyboardAddin.PayloadTypes.Capability normalCapability = new ThinkKeyboardAddin.PayloadTypes.Capability();
                // The out argument replaces the instance created just above; a probe that throws
                // leaves its capability out, and the other probe still runs.
                if (GetNormalBacklightCapability(out normalCapability))
                {
                    capbilityList.Items.Add(normalCapability);
                }
                ThinkKeyboardAddin.PayloadTypes.Capability automaticCapability = new ThinkKeyboardAddin.PayloadTypes.Capability();
                if (GetAutomaticBacklightCapability(out automaticCapability))
                {
                    capbilityList.Items.Add(automaticCapability);
                }
            }
            catch (Exception)
            {
                result = false;
                // An out parameter must be assigned on every path, so the catch sets it to null as
                // well as returning false.
                capbilityList = null;
            }
            return result;
        }
        private static bool GetNormalBacklightCapability(out ThinkKeyboardAddin.PayloadTypes.Capability capability)
        {
            bool result = true;
            try
            {
                ThinkKeyboardAddin.PayloadTypes.Capability backlightCapability = new ThinkKeyboardAddin.PayloadTypes.Capability();
                backlightCapability.key = KeyboardContractConstants.Get.ValueKeyboardBacklightControl;
                HIDKeyboardControl hidControl = HIDKeyboardControl.Instance;
                IKeyboardControl kbdControl = new Keyboard_Core.KeyboardControl();
                IKeyboardBacklightAgent hidAgent = new Keyboard_Core.KeyboardBacklightAgent(kbdControl, hidControl);
                if (hidAgent.GetNormalBacklightCapability())
                {
                    backlightCapability.value = bool.TrueString;
                }
                else
                {
                    backlightCapability.value = bool.FalseString;
                }
                // The capability is assigned only after both key and value are set, so a
                // successful call never hands back a half-filled capability.
                capability = backlightCapability;
            }
            catch (Exception)
            {
                result = false;
                capability = null;
            }
            return result;
        }

        private static bool GetAutomaticBacklightCapability(out ThinkKeyboardAddin.PayloadTypes.Capability capability)
        {
            bool result = true;
            // Assigning the out parameter before the try meets definite assignment, so the catch
            // needs no assignment, and a failure leaves this empty Capability rather than null.
            capability = new ThinkKeyboardAddin.PayloadTypes.Capability();
            try
            {
                ThinkKeyboardAddin.PayloadTypes.Capability backlightCapability = new ThinkKeyboardAddin.PayloadTypes.Capability();
                backlightCapability.key = KeyboardContractConstants.Get.ValueAutoKeyboardBacklightControl;
                HIDKeyboardControl hidControl = HIDKeyboardControl.Instance;
                IKeyboardControl kbdControl = new Keyboard_Core.KeyboardControl();
                IKeyboardBacklightAgent hidAgent = new Keyboard_Core.KeyboardBacklightAgent(kbdControl, hidControl);
                if (hidAgent.GetAutomaticBacklightCapability())
                {
                    backlightCapability.value = bool.TrueString;
                }
                else
                {
                    backlightCapability.value = bool.FalseString;
                }
                capability = backlightCapability;
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }
    }
}
