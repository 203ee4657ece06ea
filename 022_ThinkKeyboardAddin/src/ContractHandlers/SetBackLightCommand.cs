/*
 * Applies a requested keyboard backlight status. The handler parses the JSON payload, takes the
 * first setting list, and for each item keyed as backlight status converts the value to a
 * BacklightLevelType and passes its number to the backlight agent. The result goes into the
 * ErrorCode of a JSON CommonResponse payload. The outer response's ErrorCode is set only for an
 * empty payload or an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using ThinkKeyboardAddin.PayloadTypes;
using ThinkKeyboardAddin.Entry.Dispatcher;

using Keyboard_Core.Interfaces;

namespace ThinkKeyboardAddin.ContractHandlers
{
    public static class SetBackLightCommand
    {
        public static readonly CommandHandler Handle = Handler;

        public static Response Handler(string payload, System.Action<Response> progressCallback = null)
        {
            Response response = new Response();
            ErrorCodeType retCode = ErrorCodeType.Unknown;
            try
            {
                if (string.IsNullOrEmpty(payload))
                {
                    // An empty payload puts Unknown on the response itself, with no JSON payload.
                    response.ErrorCode = (int)retCode;
                    return response;
                }
                var setkbdRequest = SerializeUtil.Serialization<KeyboardSettingsRequest>.FromJson(payload);
                if (setkbdRequest != null)
                {
                    HIDKeyboardControl hidControl = HIDKeyboardControl.Instance;
                    IKeyboardControl kbdControl = new Keyboard_Core.KeyboardControl();
                    IKeyboardBacklightAgent hidAgent = new Keyboard_Core.KeyboardBacklightAgent(kbdControl, hidControl);

                    // A null List makes FirstOrDefault throw, which the catch reports as Unknown.
                    SettingList list = setkbdRequest.List.FirstOrDefault();
                    if (list != null)
                    {
                        foreach (var item in list.Items)
                        {
                            if (item.Key == KeyboardContractConstants.Get.ValueKeyboardBacklightStatus)
                            {
                                BacklightLevelType value;
                                try
                                {
                                    // Enum.Parse accepts a name such as "Level_2" or a number such
                                    // as "2", and both give 2; text that does not parse throws,
                                    // and that item is skipped.
                                    value = (BacklightLevelType)Enum.Parse(typeof(BacklightLevelType), item.Value);
                                }
                                catch (Exception)
                                {
                                    continue;
                                }
                                if (hidAgent.SetKeyboardBacklightStatus((int)value))
                                {
                                    // Once any item is set, retCode stays Success even if a later
                                    // item fails; if none succeeds, the payload carries Unknown.
                                    retCode = ErrorCodeType.Success;
                                    continue;
                                }
                            }
                        }
                    }
                }
                CommonResponse responseMessage = new CommonResponse
                {
                    ErrorCode = (int)retCode
                };
                response.Payload = responseMessage.ToJson();
                return response;
            }
            catch (Exception)
            {
                response.ErrorCode = (int)ErrorCodeType.Unknown;
                return response;
            }
        }
    }
}
