using GarneVel.InjectionObject;
using GarneVel.Utilities;
using Evritra.VantageService.Utilities;
using System.Net.NetworkInformation;
using Windows.Networking.Connectivity;

#if !BAIYING_ADDIN
using GarneVel.Services;

#endif

namespace GarneVel.Features.Network
{
    public sealed class NetworkMonitorService : INetworkMonitorService
    {
        private readonly IConnectivityDetector _connectivityDetector = new ConnectivityDetector();

        private NetworkMonitorService()
        {
            NetworkInformation.NetworkStatusChanged += OnNetworkStateChange;
            LastNetworkAvailable = IsInternetAccess();
        }

        public static NetworkMonitorService Instance { get; set; } = new NetworkMonitorService();

        public event EventHandler<string> NetworkChanged;

        public bool LastNetworkAvailable { get; internal set; }

        private bool IsInternetAccess()
        {
            if (CtaTagDetector.UserAgreeInternet == false)
            {
                LogUtil.Logger.Info("IsInternetAccess: False. User not agree to use internet.");
                return false;
            }

            var result = this._connectivityDetector.IsNetworkAvailable();
            LogUtil.Logger.Info($"IsInternetAccess: {result}");
            return result;
        }

        private async void OnNetworkStateChange(object sender)
        {
            var result = this.IsInternetAccess();
            if (!result)
            {
                await Task.Delay(TimeSpan.FromSeconds(3));
                result = this.IsInternetAccess();
            }

            LastNetworkAvailable = result;
            this.NetworkChanged?.Invoke(sender, result ? "available" : "unavailable");
        }
    }
}
