/*
 * Handles the attention contract commands by checking the payload, calling the SmartAttentionAgent
 * singleton, and putting its JSON reply into a Response. Every response starts as ErrorCode 0,
 * "Succeed", and Type Success. A rejected parameter changes only ErrorDesc.
 */
using Evritra.VantageService.Utilities.Contract;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using System;
using System.Diagnostics.CodeAnalysis;

namespace SmartPanelAddin.ContractHandlers
{
    public class SmartAttentionResponder
    {
        #region Attention

        /// <summary>
        /// The incoming payload is only logged; the agent's JSON is returned as is.
        /// </summary>
        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Need to keep name in sync with back-end")]
        internal static Response GetAttentionCommand(string payload, Action<Response> reportProgress)
        {
            LogUtil.Logger.Info("===> GetAttentionCommand " + payload);
            Response response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Success
            };

            var attentionStatus = SmartAttentionAgent.Instance.GetAttention();
            response.Payload = attentionStatus;

            LogUtil.Logger.Info("===> GetAttentionCommand Response: " + attentionStatus);

            return response;
        }

        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Need to keep name in sync with back-end")]
        internal static Response SetAttentionStatusCommand(string payload, Action<Response> progressCallback)
        {
            LogUtil.Logger.Info("SetAttentionStatusCommand " + payload);
            Response response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Success
            };
            string dataOut = string.Empty;
            // Only "1" (off) and "2" (on) are sent on. Anything else, including "01", gets
            // "Invalid parameter" and an empty payload, while ErrorCode stays 0.
            if (payload == "1" || payload == "2")
            {
                dataOut = SmartAttentionAgent.Instance.SetAttentionStatus(payload); //"1": Off， "2": On
                response.Payload = dataOut;
            }
            else
            {
                response.ErrorDesc = "Invalid parameter";
            }
            LogUtil.Logger.Info("===> SetAttentionStatusCommand Response: " + dataOut);

            return response;
        }

        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Need to keep name in sync with back-end")]
        internal static Response SetAttentionDelayCommand(string payload, Action<Response> progressCallback)
        {
            LogUtil.Logger.Info("SetAttentionDelayCommand " + payload);
            Response response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Success
            };
            string dataOut = string.Empty;
            // The accepted delay is 5 to 60 inclusive, so "4" is rejected and "60" is sent. A
            // non-numeric payload throws FormatException, and a value outside the Int16 range
            // throws OverflowException; neither is caught here.
            if (Convert.ToInt16(payload) >= 5 && Convert.ToInt16(payload) <= 60)
            {
                dataOut = SmartAttentionAgent.Instance.SetAttentionDelay(payload);
                response.Payload = dataOut;
            }
            else
            {
                response.ErrorDesc = "Invalid parameter";
            }
            LogUtil.Logger.Info("===> SetAttentionDelayCommand Response: " + dataOut);

            return response;
        }
        #endregion
    }
}
