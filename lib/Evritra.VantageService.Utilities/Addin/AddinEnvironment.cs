namespace Evritra.VantageService.Utilities.Addin
{
    /// <summary>
    /// What an addin asks of the host that runs it: to be kept running while it has work in the background
    /// (for a host that ends an idle addin).
    /// </summary>
    public static class AddinEnvironment
    {
        public static bool KeepAliveRequested { get; private set; }

        public static void RequestKeepAlive()
        {
            KeepAliveRequested = true;
        }

        public static void CancelKeepAlive()
        {
            KeepAliveRequested = false;
        }
    }
}
