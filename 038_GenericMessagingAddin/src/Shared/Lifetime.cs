using System;
using Evritra.VantageService.Utilities.Addin;

namespace GenericMessagingAddin.Shared
{
    /// <summary>
    /// Keeps the addin host running while a message waits to be shown: asks the service to keep it alive for a
    /// while, then lets it go idle.
    /// </summary>
    public class KeepAliveManager
    {
        public const int MinKeepAliveMinutes = 5;
        public const int SLRecsKeepAliveMinutes = 30;
        private static readonly Lazy<KeepAliveManager> Instance = new Lazy<KeepAliveManager>(() => new KeepAliveManager());
        private System.Threading.Timer _timer;

        public static KeepAliveManager GetInstance() => Instance.Value;

        /// <summary>Keeps the host alive for minutes; extendOnly keeps a later end already asked for.</summary>
        public void SetKeepAliveTime(int minutes, bool extendOnly)
        {
            lock (this)
            {
                if (extendOnly && _timer != null)
                {
                    return;
                }

                AddinEnvironment.RequestKeepAlive();
                _timer?.Dispose();
                _timer = new System.Threading.Timer(_ => StopKeepAlive(), null, TimeSpan.FromMinutes(minutes), System.Threading.Timeout.InfiniteTimeSpan);
            }
        }

        public void StopKeepAlive()
        {
            lock (this)
            {
                _timer?.Dispose();
                _timer = null;
                AddinEnvironment.CancelKeepAlive();
            }
        }
    }

    /// <summary>What keeps the addin busy: desktop popups waiting in the queue.</summary>
    public class AddinLifetimeManager
    {
        private static readonly Lazy<AddinLifetimeManager> Instance = new Lazy<AddinLifetimeManager>(() => new AddinLifetimeManager());

        public static bool HasDesktopPopupInQueue { get; set; }
        public static bool HasSLRecsPopupInQueue { get; set; }

        public static AddinLifetimeManager GetInstance() => Instance.Value;

        public void StopTimer()
        {
            HasSLRecsPopupInQueue = false;
            KeepAliveManager.GetInstance().StopKeepAlive();
        }
    }
}
