using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities.Contract;
using GarneVel;
using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.Utilities.Messaging
{
    /// <summary>Queues a message (a toast) to the messaging addin through the service: SystemManagement.Messaging / Queue-Message.</summary>
    public static class MessagingHelper
    {
        private const string ServiceEndpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";

        /// <summary>True when the messaging addin took the message.</summary>
        public static bool QueueMessage(string id, Dictionary<string, string> resources, string associatedApp)
        {
            var payload = new JObject
            {
                ["Id"] = id,
                ["AssociatedApp"] = associatedApp,
                ["Resources"] = new JArray((resources ?? new Dictionary<string, string>()).Select(r => new JObject { ["Key"] = r.Key, ["Value"] = r.Value })),
            };
            var reply = Response.FromJson(new RpcClient(ServiceEndpoint).MakeRequest(
                new Request { Contract = "SystemManagement.Messaging", Command = "Queue-Message", Payload = payload.ToString() }.ToJson()));
            LogUtil.Logger.Info($"Queue-Message {id}: {reply?.ErrorCode} {reply?.Payload}");
            return reply != null && reply.ErrorCode == 0 && !string.IsNullOrEmpty(reply.Payload) && (int?)JObject.Parse(reply.Payload)["Result"] == 0;
        }
    }
}
