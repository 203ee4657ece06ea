using Windows.Networking.Connectivity;

namespace GarneVel.Features.Network
{
    /// <summary>The internet is reachable when the connection profile in use reports internet access.</summary>
    internal sealed class ConnectivityDetector : IConnectivityDetector
    {
        public bool IsNetworkAvailable()
        {
            try
            {
                var level = NetworkInformation.GetInternetConnectionProfile()?.GetNetworkConnectivityLevel();
                return level == NetworkConnectivityLevel.InternetAccess;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("ConnectivityDetector: " + ex.Message);
                return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
            }
        }
    }
}
