/*
 * Builds small JSON command messages for steps in the pairing windows and passes each to
 * EventBus.Instance.SendRequest. Almost every public method fills a fixed template and calls Send.
 * The template holds a cmd naming the window or flow and an action naming the user's step,
 * sometimes with a btDeviceInfo object or a result field. Send parses the text into a JObject,
 * adds a UTC timestamp and sends it under the TapToPairUISendAction request name, logging any
 * error and returning null. GetBluetoothStatus differs: it sends no JSON and returns the reply to
 * a bare command name.
 */
using Evritra.VantageService.Utilities;
using Newtonsoft.Json.Linq;
using System;

namespace TapToPairNotice.Helper
{
    public static class PipeSend
    {
        /// <summary>
        /// The caller chooses cmd, and the action is always initFinished.
        /// </summary>
        public static void LinkSuccessful(string cmd)
        {
            string jsonMessage = $"{{\"cmd\": \"{cmd}\", \"action\": \"initFinished\"}}";
            Send(jsonMessage);
        }
        public static void StartedWindowStarted()
        {
            string jsonMessage = $"{{\"cmd\": \"oobe_getstarted\", \"action\": \"started\"}}";
            Send(jsonMessage);
        }
        public static void StartedWindowEnableBT()
        {
            string jsonMessage = $"{{\"cmd\": \"oobe_getStartedEnableBtAdap\", \"action\": \"enableBt\"}}";
            Send(jsonMessage);
        }
        public static void EnableBtAdpter()
        {
            string jsonMessage = $"{{\"cmd\": \"oobe_multiDevice\", \"action\": \"EnableBtAdpter\"}}";
            Send(jsonMessage);
        }
        /// <summary>
        /// cmd follows the Bluetooth state: oobe_getstarted when it is enabled, otherwise
        /// oobe_getStartedEnableBtAdap. A remindmeIndex of 1 gives remindmelater_2h and 2 gives
        /// remindmelater_tomorrow. Any other value, including 0 or a negative number, gives plain
        /// remindmelater.
        /// </summary>
        public static void StartedWindowreMindmeButton(bool IsBluetoothEnabled, int remindmeIndex)
        {
            string cmd = IsBluetoothEnabled ? "oobe_getstarted" : "oobe_getStartedEnableBtAdap";
            string action;

            switch (remindmeIndex)
            {
                case 1:
                    action = "remindmelater_2h";
                    break;
                case 2:
                    action = "remindmelater_tomorrow";
                    break;
                default:
                    action = "remindmelater";
                    break;
            }

            string jsonMessage = $"{{\"cmd\": \"{cmd}\", \"action\": \"{action}\"}}";
            Send(jsonMessage);
        }
        public static void StartedWindowClose(bool IsBluetoothEnabled)
        {
            // Picks cmd by the same Bluetooth-state rule as the remind-me method, so the close
            // goes to whichever get-started window is showing.
            string cmd = IsBluetoothEnabled ? "oobe_getstarted" : "oobe_getStartedEnableBtAdap";
            string jsonMessage = $"{{\"cmd\": \"{cmd}\", \"action\": \"close\"}}";
            Send(jsonMessage);
        }
        public static void TapToPairUIShow()
        {
            string jsonMessage = $"{{\"cmd\": \"oobe_multiDevice\", \"action\": \"initFinished\"}}";
            Send(jsonMessage);
        }
        /// <summary>
        /// btAddr and btDeviceType are inserted into the text as they are, so they must not contain
        /// quotes or backslashes. If they do, JObject.Parse in Send throws, and the message is only
        /// logged and never sent.
        /// </summary>
        public static void SelectDevice(string btAddr, string btDeviceType)
        {
            string jsonMessage = $"{{\"cmd\": \"oobe_multiDevice\", \"action\": \"pairDevice\", \"btDeviceInfo\":{{\"btAddr\":\"{btAddr}\", \"btDeviceType\":\"{btDeviceType}\"}}}}";
            Send(jsonMessage);
        }
        /// <summary>
        /// SelectCancel, SelectTryAgain and SelectUnpair use this btDeviceInfo shape holding btAddr
        /// alone. SelectDevice also sends the device type.
        /// </summary>
        public static void SelectCancel(string btAddr)
        {
            string jsonMessage = $"{{\"cmd\": \"oobe_multiDevice\", \"action\": \"pairCancel\", \"btDeviceInfo\":{{\"btAddr\":\"{btAddr}\"}}}}";
            Send(jsonMessage);
        }
        public static void SelectTryAgain(string btAddr)
        {
            string jsonMessage = $"{{\"cmd\": \"oobe_multiDevice\", \"action\": \"pairTryAgain\", \"btDeviceInfo\":{{\"btAddr\":\"{btAddr}\"}}}}";
            Send(jsonMessage);
        }
        public static void SelectRefresh()
        {
            string jsonMessage = $"{{\"cmd\": \"oobe_multiDevice\", \"action\": \"refresh\"}}";
            Send(jsonMessage);
        }
        public static void TapToPairClose()
        {
            string jsonMessage = $"{{\"cmd\": \"oobe_multiDevice\", \"action\": \"close\"}}";
            Send(jsonMessage);
        }
        public static void TapToPairFinish()
        {
            string jsonMessage = $"{{\"cmd\": \"oobe_multiDevice\", \"action\": \"finish\"}}";
            Send(jsonMessage);
        }
        public static void TapToPairShareSetting()
        {
            string jsonMessage = $"{{\"cmd\": \"oobe_multiDevice\", \"action\": \"shareSetting\"}}";
            Send(jsonMessage);
        }
        public static void SelectUnpair(string btAddr)
        {
            string jsonMessage = $"{{\"cmd\": \"oobe_multiDevice\", \"action\": \"unpairDevice\", \"btDeviceInfo\":{{\"btAddr\":\"{btAddr}\"}}}}";
            Send(jsonMessage);
        }
        public static void SelectMouseSetings(string DeviceType)
        {
            // The action is the lower-cased device type followed by Setting, so "Mouse" gives
            // mouseSetting. A null DeviceType throws NullReferenceException here, before Send's
            // try block, so it reaches the caller.
            string jsonMessage = $"{{\"cmd\": \"oobe_multiDevice\", \"action\": \"{DeviceType.ToLower()}Setting\"}}";
            Send(jsonMessage);
        }
        // EnjoyWindow
        public static void EnjoyWindowshareSetting()
        {
            // Produces the same message as TapToPairShareSetting.
            string jsonMessage = $"{{\"cmd\": \"oobe_multiDevice\", \"action\": \"shareSetting\"}}";
            Send(jsonMessage);
        }
        public static void EnjoyWindowDone()
        {
            string jsonMessage = $"{{\"cmd\": \"oobe_multiDevice\", \"action\": \"done\"}}";
            Send(jsonMessage);
        }
        /// <summary>
        /// IsChecked true sends enableTapToPairOn, and false sends enableTapToPairOff.
        /// </summary>
        public static void EnjoyWindowEnableTapToPair(bool IsChecked)
        {
            string Action;

            if (IsChecked)
            {
                Action = "enableTapToPairOn";
            }
            else
            {
                Action = "enableTapToPairOff";
            }

            string jsonMessage = $"{{\"cmd\": \"oobe_multiDevice\", \"action\": \"{Action}\"}}";
            Send(jsonMessage);
        }
        // MatchingWindow
        public static void MatchingWindowClose()
        {
            // The MatchingWindow methods use cmd adhoc_singleDevice, while the methods above use
            // oobe_multiDevice. Most of the action names are the same in both groups.
            string jsonMessage = $"{{\"cmd\": \"adhoc_singleDevice\", \"action\": \"close\"}}";
            Send(jsonMessage);
        }
        public static void MatchingWindowLeranMore()
        {
            // Sends the shareSetting action for the single-device flow.
            string jsonMessage = $"{{\"cmd\": \"adhoc_singleDevice\", \"action\": \"shareSetting\"}}";
            Send(jsonMessage);
        }
        public static void MatchingWindowTryBtAdapterOne()
        {
            string jsonMessage = $"{{\"cmd\": \"adhoc_singleDevice\", \"action\": \"tryBtAdapterOn\"}}";
            Send(jsonMessage);
        }
        public static void MatchingWindowCancel(string btAddr)
        {
            string jsonMessage = $"{{\"cmd\": \"adhoc_singleDevice\", \"action\": \"pairCancel\", \"btDeviceInfo\":{{\"btAddr\":\"{btAddr}\"}}}}";
            Send(jsonMessage);
        }
        public static void MatchingWindowMouseSetings(string DeviceType)
        {
            // Builds the action from DeviceType with the same lower-case rule, and the same null
            // behaviour, as SelectMouseSetings.
            string jsonMessage = $"{{\"cmd\": \"adhoc_singleDevice\", \"action\": \"{DeviceType.ToLower()}Setting\"}}";
            Send(jsonMessage);
        }
        public static void MatchingWindowFinish()
        {
            string jsonMessage = $"{{\"cmd\": \"adhoc_singleDevice\", \"action\": \"finish\"}}";
            Send(jsonMessage);
        }
        public static void MatchingWindowRefresh()
        {
            string jsonMessage = $"{{\"cmd\": \"adhoc_singleDevice\", \"action\": \"refresh\"}}";
            Send(jsonMessage);
        }
        public static void MatchingWindowTryAgain(string btAddr)
        {
            string jsonMessage = $"{{\"cmd\": \"adhoc_singleDevice\", \"action\": \"pairTryAgain\", \"btDeviceInfo\":{{\"btAddr\":\"{btAddr}\"}}}}";
            Send(jsonMessage);
        }
        public static void MatchingWindowDevice(string btAddr)
        {
            // Unlike SelectDevice, this sends only btAddr and no device type.
            string jsonMessage = $"{{\"cmd\": \"adhoc_singleDevice\", \"action\": \"pairDevice\", \"btDeviceInfo\":{{\"btAddr\":\"{btAddr}\"}}}}";
            Send(jsonMessage);
        }
        public static void MatchingWindowUnpair(string btAddr)
        {
            string jsonMessage = $"{{\"cmd\": \"adhoc_singleDevice\", \"action\": \"unpairDevice\", \"btDeviceInfo\":{{\"btAddr\":\"{btAddr}\"}}}}";
            Send(jsonMessage);
        }
        //btAbnormalWindow
        public static void BtAbnormalWindowClose()
        {
            // The BtAbnormalWindow methods share their cmd with the get-started window used when
            // Bluetooth is off.
            string jsonMessage = $"{{\"cmd\": \"oobe_getStartedEnableBtAdap\", \"action\": \"close\"}}";
            Send(jsonMessage);
        }
        public static void BtAbnormalWindowopenApp1()
        {
            string jsonMessage = $"{{\"cmd\": \"oobe_getStartedEnableBtAdap\", \"action\": \"openApp1\"}}";
            Send(jsonMessage);
        }
        /// <summary>
        /// Sends Command as the request name with a null payload and returns whatever SendRequest
        /// returns. No timestamp is added, and exceptions are not caught here.
        /// </summary>
        public static string GetBluetoothStatus(string Command)
        {
            string received = EventBus.Instance.SendRequest(null,Command);
            return received;
        }
        /// <summary>
        /// Ignore true sends canHandleOnTapYes and false sends canHandleOnTapNo, under the caller's
        /// cmd.
        /// </summary>
        public static void IgnoreTap(string cmd, bool Ignore)
        {
            string ignoreSub;
            if (Ignore)
            {
                ignoreSub = "canHandleOnTapYes";
            }
            else
            {
                ignoreSub = "canHandleOnTapNo";
            }
            string jsonMessage = $"{{\"cmd\": \"{cmd}\", \"action\": \"{ignoreSub}\"}}";
            Send(jsonMessage);
        }
        public static void ToastDisplayResults(bool IsBluetoothEnabled, bool isFailed)
        {
            // result is the string "0" when isFailed is true and "1" otherwise.
            string window = IsBluetoothEnabled ? "oobe_getstarted" : "oobe_getStartedEnableBtAdap";
            string result         = isFailed ? "0" : "1";

            string jsonMessage = $"{{\"cmd\": \"{window}\", \"action\": \"ToastRunResult\", " +
                    $"\"result\":\"{result}\"}}";

            Send(jsonMessage);
        }

        // Sending Commands
        private static string Send(string message)
        {
            try
            {
                // Parsing re-checks the hand-built text. Any JSON error goes to the catch below,
                // and the message is then not sent.
                JObject jsonObject = JObject.Parse(message);
                // Adds the timestamp in UTC as a yyyy-MM-dd HH:mm:ss.fff string, replacing any
                // timestamp key already in the template.
                jsonObject["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
                // JObject.ToString() produces indented JSON, so the layout of the text sent
                // differs from the template.
                string jsonStr = jsonObject.ToString();

                string received = EventBus.Instance.SendRequest(jsonStr, "TapToPairUISendAction");
                return received;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, without the stack trace. Every public
                // caller except GetBluetoothStatus ignores the return value, so the UI does not
                // learn that the send failed.
                LogUtil.Logger.Error("Exception: " + ex.Message);
                return null;
            }
        }
    }
}
