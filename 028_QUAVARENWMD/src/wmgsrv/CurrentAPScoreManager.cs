using System;
using System.Linq;
using System.Threading;
using QUAVAREN.WMD.Logger;
using QUAVAREN.WMD.Models;

namespace QUAVAREN.WMD.wmgsrv
{
    /// <summary>
    /// Polls the score of the access point the machine is connected to: every interval it lists and scores the
    /// networks and raises the connected BSS when its score differs from the one raised last.
    /// </summary>
    public class CurrentAPScoreManager
    {
        private readonly WifiInfoService m_Service;
        private readonly object m_Lock = new object();
        private Timer m_Timer;
        private int m_LastScore = -1;

        public event EventHandler<BssNetworkInfo> OnTriggerCurrrentScoreChangedHandler;

        public CurrentAPScoreManager(WifiInfoService service)
        {
            m_Service = service;
        }

        /// <summary>Starts polling every <paramref name="interval"/> milliseconds; a new start replaces the previous one.</summary>
        public void Start(int interval)
        {
            lock (m_Lock)
            {
                m_Timer?.Dispose();
                m_LastScore = -1;
                m_Timer = new Timer(_ => Poll(), null, 0, Math.Max(interval, 1));
            }
        }

        public void Stop()
        {
            lock (m_Lock)
            {
                m_Timer?.Dispose();
                m_Timer = null;
            }
        }

        private void Poll()
        {
            try
            {
                string bssid = m_Service.GetCurrentBssId();
                BssNetworkInfo current = m_Service.GetWifiListAuto()?.FirstOrDefault(b => string.Equals(b.BssId, bssid, StringComparison.OrdinalIgnoreCase));
                if (current == null || current.Score == m_LastScore)
                {
                    return;
                }
                m_LastScore = current.Score;
                OnTriggerCurrrentScoreChangedHandler?.Invoke(this, current);
            }
            catch (Exception ex)
            {
                LogExcepion.Log(ex);
            }
        }
    }
}
