/*
 * Serves a long-running request that reports the keyboard backlight status each time it changes,
 * until a requested duration runs out or the caller cancels. The handler reads the duration from
 * the first setting list and starts the keyboard background monitor. It then waits on three
 * handles: the request's cancel event, a named backlight-change event and a timeout built from the
 * duration. Each change sends an intermediate status through the progress callback, and when the
 * timeout fires the final status goes into the returned response. Failures, cancellation included,
 * are caught by the handler and leave an empty payload.
 */
using System;
using System.Threading;
using System.Linq;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;

using ThinkKeyboardAddin.PayloadTypes;
using ThinkKeyboardAddin.Entry.Dispatcher;

namespace ThinkKeyboardAddin.ContractHandlers
{
    public static class GetSettingsOnChangeCommand
    {
        public static readonly CommandHandlerOnChange Handle = Handler;

        public static Response Handler(Request req, System.Action<Response> progressCallback = null)
        {
            Response response = new Response();
            try
            {
                // Without a cancel handle nothing is done and an empty Response is returned,
                // because the wait below needs that handle.
                if (req.CancelEventHandle != null)
                {
                    var kbdSettingsRequest = SerializeUtil.Serialization<KeyboardSettingsRequest>.FromJson(req.Payload);

                    // Default timer: If a request with duration is not received, get the current status and exit.
                    if (kbdSettingsRequest != null && kbdSettingsRequest.List != null)
                    {
                        // Treat the first list as a priority. Send only one encoded request at a time.
                        var settingsList = kbdSettingsRequest.List.FirstOrDefault();
                        // A null or empty first list falls through with no payload, unlike a
                        // missing List, which reports the current status at once.
                        if (settingsList != null && settingsList.Items.Count > 0)
                        {
                            TimeSpan duration;
                            // Find returns null when no item has the duration key, and reading
                            // Value then throws; that case and an unparsable duration both end in
                            // the outer catch with an empty payload. A value such as "00:05:00"
                            // gives five minutes.
                            if (!TimeSpan.TryParse(settingsList.Items.Find(i => i.Key == KeyboardContractConstants.Get.ValueIntermediateDuration).Value, out duration))
                            {
                                throw new ArgumentNullException();
                            }

                            // The event is opened by name, or created if it does not exist, so any
                            // code that signals an event of this name wakes the wait. AutoReset
                            // makes each signal release one wait and clear itself, so one signal
                            // yields one progress report.
                            EventWaitHandle backlightWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, "Selnotra_Backlight_StatusChanged");
                            Keyboard_Core.KeyboardControl hotkeyControl = new Keyboard_Core.KeyboardControl();
                            // The monitor starts before the wait begins and is stopped afterwards.
                            // An exception from the wait still reaches StopBackgroundMonitor.
                            hotkeyControl.StartBackgroundMonitor();

                            // The source cancels itself once the duration elapses, and its token's
                            // wait handle is the third handle the loop watches.
                            CancellationTokenSource timeout = new CancellationTokenSource(duration);

                            try
                            {
                                WaitForBacklightChange(progressCallback, req.CancelEventHandle, backlightWaitHandle, timeout.Token.WaitHandle, ref response);
                            }
                            finally
                            {
                                hotkeyControl.StopBackgroundMonitor();
                            }
                        }
                    }
                    else
                    {
                        GetCurrentBackLightStatus(ref response);
                    }
                }
            }
            catch (Exception)
            {
                response.Payload = string.Empty;
            }
            return response;
        }

        private static void WaitForBacklightChange(Action<Response> progressCallback, WaitHandle cancelEventHandle, WaitHandle backlightHandle, WaitHandle timeoutHandle, ref Response res)
        {
            // If any handle is null, the method returns at once and res keeps whatever it already
            // held.
            if (cancelEventHandle != null && backlightHandle != null && timeoutHandle != null)
            {
                // WaitAny returns the lowest index among signaled handles, so cancellation wins
                // over a change, and a pending change is reported before the timeout ends the
                // loop.
                WaitHandle[] waitHandles = new WaitHandle[3] { cancelEventHandle, backlightHandle, timeoutHandle };
                while (true)
                {
                    // Every 60-second slice with no signal returns WaitTimeout, and the loop
                    // keeps waiting until the requested duration elapses.
                    int handle = WaitHandle.WaitAny(waitHandles, 60000);

                    if (handle == 0) //User quit
                    {
                        // The throw skips the final status read; the handler's catch turns it into
                        // an empty payload after the finally has stopped the monitor.
                        throw new Exception();
                    }
                    // NOTE: Don't return from the function in case the handle is 1 or 2
                    // Respond immediately if the backlight brightness changes and continue waiting
                    else if (handle == 1)
                    {
                        // Fire callback with intermediate result
                        Response progress = new Response();
                        GetCurrentBackLightStatus(ref progress);
                        // The status is read again rather than taken from the signal, and with no
                        // callback the fresh reading is discarded.
                        progressCallback?.Invoke(progress);
                    }
                    // After duration, get the value and send it out
                    else if (handle == 2)
                    {
                        break;
                    }
                }

                // Reached only through the timeout, so the final status reflects any change since
                // the last progress report.
                GetCurrentBackLightStatus(ref res);
            }
        }

        private static void GetCurrentBackLightStatus(ref Response res)
        {
            SettingList statusList = new SettingList
            {
                Items = new System.Collections.Generic.List<Setting>() { GetKeyboardBLStatusSetting() }
            };

            var responseMessage = new KeyboardSettingsResponse
            {
                List = statusList
            };

            res.Payload = responseMessage.ToJson();
        }

        /// <summary>
        /// This reader has no try/catch, so agent exceptions propagate out of the wait loop or
        /// handler and end as an empty payload. A false return gives ErrorCode Unknown with Enabled
        /// still True.
        /// </summary>
        private static Setting GetKeyboardBLStatusSetting()
        {
            Setting setting = new Setting();
            int value = 0;
            ErrorCodeType retCode = ErrorCodeType.Unknown;
            HIDKeyboardControl hidControl = HIDKeyboardControl.Instance;
            Keyboard_Core.Interfaces.IKeyboardControl kbdControl = new Keyboard_Core.KeyboardControl();
            Keyboard_Core.Interfaces.IKeyboardBacklightAgent hidAgent = new Keyboard_Core.KeyboardBacklightAgent(kbdControl, hidControl);
            setting.Key = KeyboardContractConstants.Get.ValueKeyboardBacklightStatus;
            if (hidAgent.GetKeyboardBackLightStatus(ref value))
            {
                retCode = ErrorCodeType.Success;
            }
            setting.Value = ((BacklightLevelType)value).ToString();
            setting.ErrorCode = (int)retCode;
            setting.Enabled = XMLBoolean.True;
            return setting;
        }
    }
}
