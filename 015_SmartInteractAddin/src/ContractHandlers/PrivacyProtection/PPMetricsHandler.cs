/*
 * Answers a capability-metrics request for privacy protection. It asks the privacy protection
 * agent singleton for eight feature values through ref ints, but reports only whether the feature
 * is supported. That answer goes out as a one-entry capability list serialized to JSON.
 */
using Evritra.VantageService.Utilities.Contract;
using SmartInteractAddin.MetricsCapability;
using System;

namespace SmartInteractAddin.ContractHandlers.PrivacyProtection
{
    public class PPMetricsHandler
    {
        public static Response GetCapabilityMetrics(Request request, Action<Response> progressCallback = null)
        {
            try
            {
                MetricsCapabilityList metricesCapabilityList = new MetricsCapabilityList();
                // Every value starts at 0, so a value the agent does not write stays 0, which for
                // the support flag yields "False".
                int supportPrivacyProtection = 0; int privacyAlertEditable = 0; int privacyAlertStatus = 0; int snooze = 0;
                int privacyAlertSensitivity = 0; int screenBlur = 0; int privateLogin = 0; int cvShutter = 0;
                PrivacyProtectionAgent.GetInstance().GetFeatureCapabilityAndStatus(ref supportPrivacyProtection,
                    ref privacyAlertEditable, ref privacyAlertStatus, ref snooze, ref privacyAlertSensitivity,
                    ref screenBlur, ref privateLogin, ref cvShutter);
                // Value is "True" only when the agent reported exactly 1; 0, 2 or -1 all give
                // "False".
                metricesCapabilityList.CapabilityList.Add(new Capability() { Key = "PrivacyProtectionSupport", Value = (supportPrivacyProtection == 1).ToString() });

                return new Response
                {
                    ErrorCode = (int)CommandErrCode.SUCCESS,
                    ErrorDesc = "Success",
                    Payload = metricesCapabilityList.ToJson(),
                    Type = ResponseType.MetricResponse
                };
            }
            catch (Exception ex)
            {
                // Any exception, whether from the agent or from serialization, becomes a response
                // with the exception's HResult as ErrorCode and no Payload or Type.
                return new Response { ErrorCode = ex.HResult, ErrorDesc = ex.Message };
            }
        }
    }
}
