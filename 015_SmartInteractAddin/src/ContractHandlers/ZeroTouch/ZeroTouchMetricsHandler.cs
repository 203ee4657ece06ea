/*
 * Reports one metrics capability, SupportCVDSPZeroTouch, set from whether the sensor is CVDSP with
 * Capacity true. bool.ToString gives True or False. Any exception, including one thrown by the
 * service read, becomes a response whose ErrorCode is that exception's HResult.
 */
using Evritra.VantageService.Utilities.Contract;
using SmartInteractAddin.MetricsCapability;
using System;

namespace SmartInteractAddin.ContractHandlers.ZeroTouch
{
    public class ZeroTouchMetricsHandler
    {
        public static Response GetCapabilityMetrics(Request request, Action<Response> progressCallback = null)
        {
            try
            {
                var metricsCapabilityList = new MetricsCapabilityList();

                bool isSupport = ZeroTouchAgent.GetInstance().IsCVDSPZeroTouchSupport();
                metricsCapabilityList.CapabilityList.Add(new Capability() { Key = "SupportCVDSPZeroTouch", Value = isSupport.ToString() });
                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Success",
                    Payload = metricsCapabilityList.ToJson(),
                    Type = ResponseType.RawData
                };
            }
            catch (Exception ex)
            {
                return new Response
                {
                    ErrorCode = ex.HResult,
                    ErrorDesc = ex.Message
                };
            }
        }
    }

}
