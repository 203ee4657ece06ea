namespace GarneVel.Features.Network
{
    /// <summary>Tells whether the internet can be reached now.</summary>
    internal interface IConnectivityDetector
    {
        bool IsNetworkAvailable();
    }
}
