/*
 * Answers whether the widget is supported on this machine. It chains four CapabilityCheck probes
 * and returns the plain text "true" or "false" as the payload, not a JSON object. The request
 * payload is ignored. An exception from any probe yields a Failed response with the message as
 * JSON.
 */
using System;
using System.Security.Cryptography;
using WidgetShared;
using WidgetShared.Model;
using WidgetShared.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using AlraNix.Util;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace AlraNix.ContractHandlers
{
    public class GetBaiyingWidgetCapabilityCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            LogUtil.Logger.Info("[Handle] GetBaiyingWidgetCapability Command Handle begin.");

            Response response = new Response();
            response.Payload = string.Empty;
            response.Type = ResponseType.Success;
            try
            {              
                // The && chain short-circuits, so the first failing probe stops the rest from
                // running; all four must pass for "true".
                bool isCapable = CapabilityCheck.IsEMDriverOK() 
                    && CapabilityCheck.IsITSDriverVersionOK() 
                    && CapabilityCheck.IsITSServerOK()
                    && CapabilityCheck.IsIdeaNoteBookPluginOK();
                response.Payload = isCapable ? "true" : "false";
                response.ErrorCode = (int)CommandResult.Success;
                response.ErrorDesc = "Succeed";
                LogUtil.Logger.Info("[Handle] GetBaiyingWidgetCapability Command Handle Success.");
            }
            catch (Exception e)
            {
                AlraNix.PayloadTypes.ExceptionResponse exceptionResponse = new AlraNix.PayloadTypes.ExceptionResponse() { Message = e.Message };
                response.Payload = exceptionResponse.ToJson();
                response.ErrorCode = (int)CommandResult.Failed;
                response.ErrorDesc = "Failed";
                LogUtil.Logger.Error($"[Handle] GetBaiyingWidgetCapability  Command failed error: {e.Message}");
            }

            return response;
        }
    }
}
