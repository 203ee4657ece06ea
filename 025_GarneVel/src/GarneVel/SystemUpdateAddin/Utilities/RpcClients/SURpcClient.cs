namespace GarneVel.SystemUpdateAddin.Utilities.RpcClients
{
    /// <summary>
    /// Reaches other contracts (device filter, notification center) through the service's RPC endpoint.
    /// </summary>
    public class SURpcClient : IRpcClient
    {
        private const string ServiceEndpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";

        public string MakeRequest(string request) => new RpcClient(ServiceEndpoint).MakeRequest(request, null, null);
    }
}
