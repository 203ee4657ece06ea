using System;
using Evritra.VantageService.Utilities.Contract;
using ThinkSpectrumAddin.Entry.Dispatcher;
using ThinkSpectrumAddin.PayloadTypes;
using Evritra.VantageService.Utilities.SerializeUtil;
using System.Threading;

namespace ThinkSpectrumAddin.ContractHandlers
{
    /// <summary>
    /// A long-running command that reports the current settings, and pushes intermediate
    /// responses when the shared named event signals a status change.
    /// </summary>
    public class GetDisplaySettingOnChangeCommand
    {
        public static readonly CommandHandlerOnChange Handle;
        /// <summary>
        /// This named event must already exist; OpenExisting throws when it does not.
        /// </summary>
        private const string EVENTNOTIFYTOUI = "Spectrum_StatusChanged_Event";

        static GetDisplaySettingOnChangeCommand()
        {
            try
            {
                Handle = Handler;
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns null when the request has no cancel handle. The caller then answers 404.
        /// </summary>
        public static Response Handler(Request request, Action<Response> progressCallback = null)
        {
            Response res = null;
            // To Check valid handler
            if (request.CancelEventHandle != null)
            {
                try
                {
                    res = new Response();
                    DisplaySettingsRequestPayload displaysettingsRequestPayload = DisplaySettingsRequestPayload.FromJson(request.Payload);                    
                    //To check if IntermediateResponse should be sent to caller
                    //If IntermediateResponse Setting Value not found: Return back default (current) response back as response and end
                    if (displaysettingsRequestPayload != null && displaysettingsRequestPayload.List != null && displaysettingsRequestPayload.List.Items.Count != 0)
                    {
                        //TO Check and obtain valid value of  intermediateResponseDurationValue
                        TimeSpan intermediateResponseDurationValue;
                        // Find returns null when the IntermediateResponseDuration key is absent,
                        // and reading .value on it throws. Either that or an unparsable value, for
                        // example anything other than "00:00:30", ends in the catch with an empty
                        // payload.
                        if (!TimeSpan.TryParse(displaysettingsRequestPayload.List.Items.Find(i => i.key == "IntermediateResponseDuration").value, out intermediateResponseDurationValue))
                        {
                            throw new ArgumentNullException();
                        }
                        EventWaitHandle settingsChangeHandle = EventWaitHandle.OpenExisting(EVENTNOTIFYTOUI);
                        if (settingsChangeHandle == null)
                        {
                            throw new Exception();
                        }
                        // The token source's handle is signalled once the parsed duration has passed.
                        CancellationTokenSource tokenSource = new CancellationTokenSource(intermediateResponseDurationValue);
                        WaitForSettingsChange(progressCallback, request.CancelEventHandle, settingsChangeHandle, tokenSource.Token.WaitHandle, ref res);
                    }
                    else
                    {
                        //To check if IntermediateResponse duration value not found: Return current settings state as response for the command
                        GetCurrentSettingsStatus(ref res);
                    }
                }
                catch (Exception)
                {
                    res.Payload = string.Empty;
                }
            }

            return res;
        }
        /// <summary>
        /// Monitor settings change until timeout and send IntermediateResponses if settings change
        /// </summary>
        /// <param name="progressCallback"></param>
        /// <param name="cancelEventHandle"></param>
        /// <param name="settingsChangeHandle"></param>
        /// <param name="timeoutHandle"></param>
        /// <param name="res"></param>
        private static void WaitForSettingsChange(Action<Response> progressCallback, WaitHandle cancelEventHandle, WaitHandle settingsChangeHandle, WaitHandle timeoutHandle, ref Response res)
        {
            // The order sets the WaitAny index: 0 is cancel, 1 is settings changed, 2 is timeout.
            WaitHandle[] wait = new WaitHandle[] { cancelEventHandle, settingsChangeHandle, timeoutHandle };

            try
            {
                while (true)
                {
                    // Each wait lasts at most 60 s. WaitTimeout ends monitoring just as the
                    // timeout handle does.
                    var nIndex = WaitHandle.WaitAny(wait, 60000);

                    if (nIndex == 0)
                    {
                        // Cancelling jumps to the catch, so res does not get a final settings
                        // payload.
                        throw new Exception();
                    }
                    if (nIndex == 1)
                    {
                        //send IntermediateResponse
                        Response response = new Response();
                        GetCurrentSettingsStatus(ref response);
                        // A null progressCallback throws here, which also ends monitoring without
                        // a final payload.
                        progressCallback(response);
                        //continue to monitor for the status change or until timeout
                    }
                    else if (nIndex == 2 || nIndex == WaitHandle.WaitTimeout)
                    {
                        //stop monitoring, once timeout occurs
                        break;
                    }
                }

                GetCurrentSettingsStatus(ref res);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///  Fill Response for current state of Spectrum Settings payload
        /// </summary>
        /// <param name="res"></param>
        private static void GetCurrentSettingsStatus(ref Response res)
        {
            try
            {
                DisplaySettingsResponsePayload dispSettingsResPayload = null;

                DisplaySettingsAgent displaySettingsAgent = new DisplaySettingsAgent();

                dispSettingsResPayload = displaySettingsAgent.GetDisplaySettings();

                if (dispSettingsResPayload != null)
                {
                    res.Payload = dispSettingsResPayload.ToJson();
                }
                else
                {
                    res.Payload = string.Empty;
                    res.ErrorCode = 1;
                    res.ErrorDesc = "Error";
                }
            }
            catch (Exception)
            {
                res.Payload = string.Empty;
                res.ErrorCode = 1;
                res.ErrorDesc = "Error";

            }
        }
    }
}
