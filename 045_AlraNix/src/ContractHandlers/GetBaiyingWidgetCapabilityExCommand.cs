/*
 * Returns a JSON CapabilityResponse that combines the add-in assembly version, whether UI
 * resources exist for a requested entry, a support mode from driver and server checks, and the AMO
 * flag from AmoAgent. IsUIResourceOK turns the payload into an entry name and asks
 * WidgetHostUiHelper about it. The driver checks are the first three used by
 * GetBaiyingWidgetCapabilityCommand, without the notebook plugin check.
 */
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using AlraNix.Model;
using AlraNix.Util;
using System;
using System.Reflection;
using WidgetShared;
using WidgetShared.Utilities;
using static AlraNix.Util.CommonUtil;

namespace AlraNix.ContractHandlers
{
    public class GetBaiyingWidgetCapabilityExCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            LogUtil.Logger.Info("[Handle] GetBaiyingWidgetCapabilityEx Command Handle begin.");

            Response response = new Response();
            response.Payload = string.Empty;
            response.Type = ResponseType.Success;
            try
            {
                bool uiResourceOk = IsUIResourceOK(payload);

                PayloadTypes.CapabilityResponse capabilityResponse = new PayloadTypes.CapabilityResponse
                {
                    AddinVersion = Assembly.GetAssembly(typeof(GetBaiyingWidgetCapabilityExCommand))?.GetName()?.Version?.ToString(),
                    IsAvailable = uiResourceOk,
                    SupportMode = CapabilityCheck.IsEMDriverOK()
                    && CapabilityCheck.IsITSDriverVersionOK()
                    && CapabilityCheck.IsITSServerOK() ? 0 : 1,
                    IsAMO = AmoAgent.GetInstance().IsAmo
                };

                response.Payload = capabilityResponse.ToJson();
                response.ErrorCode = (int)CommandResult.Success;
                response.ErrorDesc = "Succeed";

                LogUtil.Logger.Info("[Handle] GetBaiyingWidgetCapabilityEx Command Handle Success.");

            }
            catch (Exception e)
            {
                AlraNix.PayloadTypes.ExceptionResponse exceptionResponse = new AlraNix.PayloadTypes.ExceptionResponse() { Message = e.Message };
                response.Payload = exceptionResponse.ToJson();
                response.ErrorCode = (int)CommandResult.Failed;
                response.ErrorDesc = "Failed";
                LogUtil.Logger.Error($"[Handle] GetBaiyingWidgetCapabilityEx Command failed error: {e.Message}");
            }

            return response;
        }

        /// <summary>
        /// An empty payload checks the default entry. A payload that cannot be parsed returns false
        /// without asking the helper. A parsed payload with no Entry passes null on to
        /// IsUiResourceOk.
        /// </summary>
        public static bool IsUIResourceOK(string payload)
        {
            string entry = "smbcontainerwidget";
            if (string.IsNullOrEmpty(payload))
            {
                return WidgetHostUiHelper.GetInstance().IsUiResourceOk(entry);
            }

            try
            {
                entry = SerializeUtil.Serialization<CapabilityParameter>.FromJson(payload)?.Entry;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while parsing CapabilityParameter, payload: {payload}. ErrMsg: {ex.Message}");
                return false;
            }

            return WidgetHostUiHelper.GetInstance().IsUiResourceOk(entry);
        }
    }
}
