/*
 * Builds the reply to a request for the keyboard backlight settings. The handler ignores its
 * payload and callback, reads the maximum backlight level and then the current backlight status,
 * and returns both as a two-item setting list serialized to JSON in the payload. Each reader
 * builds its own backlight agent over the shared HIDKeyboardControl instance and a new
 * KeyboardControl.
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
    public static class GetAllSettingsCommand
    {
        public static readonly CommandHandler Handle = Handler;

        public static Response Handler(string payload, System.Action<Response> progressCallback = null)
        {
            var response = new Response();

            SettingList list = new SettingList();
            // The list gets two entries whatever the readers return, level first and status
            // second, and the status entry is null when its read threw.
            list.Items.Add(GetKeyboardBLLevelSetting());
            list.Items.Add(GetKeyboardBLStatusSetting());

            var responseMessage = new KeyboardSettingsResponse
            {
                List = list
            };
            response.Payload = responseMessage.ToJson();

            return response;
        }
        private static Setting GetKeyboardBLLevelSetting()
        {
            Setting setting = null;
            try
            {
                setting = new Setting();
                setting.Key = KeyboardContractConstants.Get.ValueKeyboardBacklightLevel;
                // Starting at NoCapability means a false return from the agent reports the feature
                // as missing rather than as an error.
                ErrorCodeType retCode = ErrorCodeType.NoCapability;
                int value = 0;
                HIDKeyboardControl hidControl = HIDKeyboardControl.Instance;
                IKeyboardControl kbdControl = new Keyboard_Core.KeyboardControl();
                IKeyboardBacklightAgent hidAgent = new Keyboard_Core.KeyboardBacklightAgent(kbdControl, hidControl);
                if (hidAgent.GetKeyboardBackLightLevel(ref value))
                {
                    retCode = ErrorCodeType.Success;
                }
                // The raw level is cast to BacklightMaxLevelType, so 2 becomes "TwoLevels"; a
                // false return with value still 0 gives "NoCapability".
                setting.Value = ((BacklightMaxLevelType)value).ToString();
                setting.ErrorCode = (int)retCode;
                // retCode can only be Success or NoCapability here, so Enabled is True exactly
                // when the read succeeded.
                if (retCode != ErrorCodeType.NoCapability)
                {
                    setting.Enabled = XMLBoolean.True;
                }
                else
                {
                    setting.Enabled = XMLBoolean.False;
                }
            }
            catch (Exception)
            {
                // If the exception came after the Setting was created, the partly filled setting
                // is still returned rather than null.
                LogHelper.Instance.LogMessage(LogHelper.LOGLEVEL.ERROR, "Get Keyboard Backlight level Error.");
            }
            return setting;
        }
        private static Setting GetKeyboardBLStatusSetting()
        {
            Setting setting = null;
            try
            {
                setting = new Setting();
                int value = 0;
                ErrorCodeType retCode = ErrorCodeType.Unknown;
                HIDKeyboardControl hidControl = HIDKeyboardControl.Instance;
                IKeyboardControl kbdControl = new Keyboard_Core.KeyboardControl();
                IKeyboardBacklightAgent hidAgent = new Keyboard_Core.KeyboardBacklightAgent(kbdControl, hidControl);

                setting.Key = KeyboardContractConstants.Get.ValueKeyboardBacklightStatus;
                if (hidAgent.GetKeyboardBackLightStatus(ref value))
                {
                    retCode = ErrorCodeType.Success;
                }
                // Status is cast to BacklightLevelType, so 3 becomes "Auto"; a failed read leaves
                // ErrorCode at Unknown while Enabled stays True.
                setting.Value = ((BacklightLevelType)value).ToString();
                setting.ErrorCode = (int)retCode;
                setting.Enabled = XMLBoolean.True;
            }
            catch (Exception)
            {
                LogHelper.Instance.LogMessage(LogHelper.LOGLEVEL.ERROR, "Get Keyboard Backlight status Error.");
                // Unlike the level reader, a failure here yields null rather than a partial
                // setting.
                setting = null;
            }
            return setting;
        }
    }
}
