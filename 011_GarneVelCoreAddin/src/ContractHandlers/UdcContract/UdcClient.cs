using System;
using GarneVel.RpcCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarneVel.CoreAddin.ContractHandlers.UdcContract
{
    /// <summary>
    /// Client of the UDC service for one target: each request {targetName, command, data, timeout} goes over the
    /// target's endpoint (its id) and the reply {messageId, errorCode, errorMessage, data} comes back. An unreachable
    /// service answers its RPC error code.
    /// </summary>
    public class UdcClient
    {
        private readonly string _targetId;
        private readonly string _targetName;

        public UdcClient(string targetId, string targetName)
        {
            _targetId = targetId;
            _targetName = targetName;
        }

        public Reply MakeRequest(string command, JToken data, int timeout)
        {
            if (string.IsNullOrEmpty(_targetId))
            {
                return new Reply { ErrorCode = 400, ErrorMessage = "The target id is missing." };
            }

            var request = JsonConvert.SerializeObject(new { targetName = _targetName, command, data, timeout });
            var reply = JObject.Parse(new RpcClient(_targetId).MakeRequest(request));
            return new Reply
            {
                MessageId = (string)reply["messageId"],
                ErrorCode = (int?)(reply["errorCode"] ?? reply["errorcode"]) ?? 0,
                ErrorMessage = (string)(reply["errorMessage"] ?? reply["errordesc"]),
                Data = reply["data"]?.ToString(Formatting.None)
            };
        }

        public class Reply
        {
            public string MessageId { get; set; }
            public int ErrorCode { get; set; }
            public string ErrorMessage { get; set; }
            public string Data { get; set; }
        }
    }
}
