/*
 * Sends a string request and returns the string reply synchronously.
 */
namespace GarneVel.SystemUpdateAddin.Utilities.RpcClients
{
    public interface IRpcClient
    {
        string MakeRequest(string request);
    }
}
