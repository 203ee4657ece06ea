using System.Net.NetworkInformation;

namespace GenericMessagingAddin.Services.Network
{
    public interface INetworkAgent
    {
        bool IsInternetAvailable();
    }

    public class NetworkAgent : INetworkAgent
    {
        public bool IsInternetAvailable() => NetworkInterface.GetIsNetworkAvailable();
    }
}
