/*
 * Reports which graphics color-temperature back ends the NightLight singleton found, and whether
 * reading color temperature through each one worked. Six of its flags are copied as text into a
 * MetricsCapabilityList and returned as JSON. Any exception becomes a response that carries the
 * exception's HResult and message.
 */
using Evritra.VantageService.Utilities.Contract;
using SmartInteractAddin.ContractHandlers.EyeCareMode.Utils;
using SmartInteractAddin.MetricsCapability;
using System;

namespace SmartInteractAddin.ContractHandlers.EyeCareMode
{
    public class ECMMetricsHandler
    {
        public static Response GetCapabilityMetrics(Request request, Action<Response> progressCallback = null)
        {
            try
            {
                MetricsCapabilityList metricsCapabilityList = new MetricsCapabilityList();
                // Only reads the flags, so their values reflect whatever probing NightLight has
                // already done.
                NightLight nightLightInstance = NightLight.Instance;
                // Each value is the flag's ToString text under a fixed key, so callers must match
                // these exact key strings.
                metricsCapabilityList.CapabilityList.Add(new Capability { Key = "IntelIGCLSupport", Value = nightLightInstance._isIntelIGCLSupport.ToString() });
                metricsCapabilityList.CapabilityList.Add(new Capability { Key = "IntelCUISupport", Value = nightLightInstance._isIntelCUISupport.ToString() });
                metricsCapabilityList.CapabilityList.Add(new Capability { Key = "AMDSupport", Value = nightLightInstance._isAMDSupport.ToString() });
                metricsCapabilityList.CapabilityList.Add(new Capability { Key = "IsIntelIGCLGetColorTempSuccess", Value = nightLightInstance._isIntelIGCLGetCTSuccess.ToString() });
                metricsCapabilityList.CapabilityList.Add(new Capability { Key = "IsIntelCUIGetColorTempSuccess", Value = nightLightInstance._isIntelCUIGetCTSuccess.ToString() });
                metricsCapabilityList.CapabilityList.Add(new Capability { Key = "IsAMDGetColorTempSuccess", Value = nightLightInstance._isAMDGetCTSuccess.ToString() });

                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Success",
                    Payload = metricsCapabilityList.ToJson(),
                    Type = ResponseType.Success
                };
            }
            catch (Exception ex)
            {
                // Type is not set on this path, so the caller sees ResponseType's default together
                // with the HResult as the error code.
                return new Response
                {
                    ErrorCode = ex.HResult,
                    ErrorDesc = ex.Message
                };
            }
        }
    }
}
