/*
 * Handles the capability command. It ignores the request payload and asks DisplaySettingsAgent
 * whether the machine is capable. When it is, it tells the monitor manager, then returns the
 * capability list as JSON. The handler is exposed as a delegate that RequestDispatcher stores
 * under the capability command name.
 */
using System;
using Evritra.VantageService.Utilities.Contract;
using ThinkSpectrumAddin.Entry.Dispatcher;
using ThinkSpectrumAddin.PayloadTypes;
using Evritra.VantageService.Utilities.SerializeUtil;
using ThinkSpectrumAddin.ContractHandlers.Agents;

namespace ThinkSpectrumAddin.ContractHandlers
{
    public static class GetCapabilityCommand
    {
        public static readonly CommandHandler Handle;
        static GetCapabilityCommand()
        {
            try
            {

                Handle = Handler;
            }
            catch (Exception)
            {

            }
        }

        public static Response Handler(string payload, Action<Response> progressCallback = null)
        {
            Response res = null;
            try
            {
                res = new Response();
                CapabilityResponsePayload capResPayload = null;

                DisplaySettingsAgent spectrumSettings = new DisplaySettingsAgent();

                // IsSpectrumCapable fills the payload from the cache or from the core. A capable
                // result also lets MonitorMgmtAgent start the monitor if it is not running.
                if (spectrumSettings.IsSpectrumCapable(out capResPayload))
                {
                    //Check and start if SpectrumMonitor is not running
                    MonitorMgmtAgent.Instance.OnCapabilityCommand();
                }


                // A null payload here means the core query failed, so it is tried once more. If
                // that also fails, the payload is an empty string with no error code set.
                if (capResPayload == null)
                {
                    capResPayload = spectrumSettings.GetCapability();
                }
                res.Payload = capResPayload != null ? capResPayload.ToJson() : String.Empty;              

            }
            catch (Exception ex)
            {
                res.Payload = string.Empty;
                // Exceptions, such as a non-numeric cached capability, come back as code 1 with
                // the full exception text.
                res.ErrorCode = 1;
                res.ErrorDesc = ex.ToString(); 
            }
            return res;
        }
    }
}
