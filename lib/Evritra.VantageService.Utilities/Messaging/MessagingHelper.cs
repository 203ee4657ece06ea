using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities.Contract;
using GarneVel;
using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.Utilities.Messaging
{
    /// <summary>
    /// Hands a message to the messaging addin (GenericMessagingAddin), through the service, to be shown when it may.
    /// </summary>
    public static class MessagingHelper
    {
        private const string ServiceEndpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";

        /// <summary>
        /// Sends SystemManagement.Messaging / Queue-Message for the message <paramref name="id"/> of the app
        /// <paramref name="associatedApp"/> (a package family name), with the texts substituted into it; true when
        /// the messaging addin took it.
        /// </summary>
        public static bool QueueMessage(string id, Dictionary<string, string> resources, string associatedApp)
        {
            var payload = new JObject { ["id"] = id, ["associatedApp"] = associatedApp };
            if (resources != null)
            {
                payload["resources"] = new JArray(resources.Select(r => new JObject { ["key"] = r.Key, ["value"] = r.Value }));
            }

            var request = new Request { Contract = "SystemManagement.Messaging", Command = "Queue-Message", Payload = payload.ToString() };
            return Response.FromJson(new RpcClient(ServiceEndpoint).MakeRequest(request.ToJson()))?.ErrorCode == 0;
        }
    }
}
