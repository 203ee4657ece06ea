/*
 * Keeps a process-wide registry of observed access points grouped by channel and band, and maps a
 * primary channel plus bandwidth to the sub-channels it spans. The public AddChannelInfo first
 * sets the network's SubChannels, then files it under a channel-and-band key, skipping BSSIDs
 * already listed there. FindChannelInfo and GetChannelInfos read that registry, and Clear empties
 * it along with the noise cache.
 */
using System;
using System.Collections.Generic;
using QUAVAREN.WMD.Logger;
using QUAVAREN.WMD.Models;
using WifiManager;
using Newtonsoft.Json;
namespace QUAVAREN.WMD.wmgsrv
{
    public class ChannelInfo
    {
        public int ChannelId { get; set; }
        public int Utilization { get; set; }
        public int SignalStrength { get; set; }
        public int Noise { get; set; }
        public int ApCount { get; set; }
        public BssNetworkInfo BssInfo { get; set; }
        public int Band { get; set; }
        public bool IsExendAbove { get; set; }
        public ChannelInfo() : base()
        {
            this.Utilization = 0;
            this.Noise = 0;
            this.SignalStrength = 0;
        }
    }

    public class ChannelManager
    {
        /// <summary>
        /// Keyed by channel and band joined with an underscore, e.g. channel 36 on band 5 gives
        /// "36_5"; each list holds at most one entry per BSSID.
        /// </summary>
        private static Dictionary<string, List<ChannelInfo>> channelInfos;

        private static ChannelTable6G m_ChannelTable6G = new ChannelTable6G();
        private static ChannelTree5G m_ChannelTable5G = new ChannelTree5G();
        private static  Dictionary<string, int> m_NoiseCache = new Dictionary<string, int>();

        /// <summary>
        /// A bandwidth of 0 returns the channel alone. Band is a float, so it is matched within 0.1
        /// of 6 or 5; 6 GHz lookups use isabove, 5 GHz lookups ignore it, and any other band yields
        /// just the primary channel.
        /// </summary>
        public static List<int> GetSubChannels(int channelid, float band, int bandwidth, bool isabove = true)
        {
            if (bandwidth == 0)
            {
                return new List<int>() {  channelid };
            }

            List<int> subchannels = new List<int>();
            if (Math.Abs(band - 6) < 0.1)
            {
                return m_ChannelTable6G.GetSubChannels(channelid, bandwidth, isabove);
            }
            else if (Math.Abs(band - 5) < 0.1)
            {
                return m_ChannelTable5G.GetSubChannels(channelid, bandwidth);
            }
            return new List<int>() { channelid };
        }

        public static void Clear()
        {
            channelInfos.Clear();
            ClearNoiseCache();
        }

        static ChannelManager()
        {
            channelInfos = new Dictionary<string, List<ChannelInfo>>();
        }

        public static void ClearNoiseCache()
        {
            m_NoiseCache.Clear();
        }

        /// <summary>
        /// Changes the caller's bssinfo by setting its SubChannels before storing it. Any
        /// exception, such as from a null Ssid, is logged and swallowed, so the caller cannot tell
        /// that nothing was stored.
        /// </summary>
        public static void AddChannelInfo(int channel, int channelUtilization, BssNetworkInfo bssinfo,
            int signalstrength, int noise, double divutil)
        {
            try
            {
                string name = bssinfo.Ssid.ToLower();

                //Set Subchannels to BssNetworkInfo
                List<int> subchannels = ChannelManager.GetSubChannels(channel, bssinfo.Band, bssinfo.Bandwidth, true);

                bssinfo.SubChannels = subchannels;
                AddChannelInfo(channel, bssinfo, channelUtilization, signalstrength, noise, divutil);
            }
            catch (Exception ex)
            {
                Log.LogDebug("WifiOperator", "AddChannelInfo Exception occured!");
                LogExcepion.Log(ex);
            }
        }

        private static bool IsBssIdInCludeInChannelList(List<ChannelInfo> channellist, string bssid)
        {
            // Loops over a copy, so changes to the stored list during the loop do not affect it;
            // the BSSID match is an exact, case-sensitive string comparison.
            foreach (ChannelInfo tmpInfo in new List<ChannelInfo>(channellist))
            {
                if ((tmpInfo.BssInfo.BssId.ToString() == bssid))
                {
                    return true;
                }
            }
            return false;
        }

        private static void AddChannelInfo(int channel, BssNetworkInfo bssinfo, int utilization,
            int signalstrength, int noise, double divutil)
        {
            // Treats raw utilization as a 0–255 value and converts it to a percentage, truncated
            // when stored: 128 gives about 50.2, stored as 50.
            double channelutil = utilization * 100 / (double)255;
            string key = channel.ToString() + "_" + bssinfo.Band.ToString();
            if (channelInfos.ContainsKey(key))
            {
                List<ChannelInfo> tmpList = channelInfos[key];
                // A BSSID already recorded under this key is ignored, so the first reading is kept
                // rather than the newest.
                if (!IsBssIdInCludeInChannelList(tmpList, bssinfo.BssId))
                {
                    tmpList.Add(new ChannelInfo()
                    {
                        ChannelId = channel,
                        Utilization = (int)channelutil,
                        BssInfo = bssinfo,
                        SignalStrength = signalstrength,
                        Noise = noise,
                    });
                }
            }
            else
            {
                ChannelInfo tmp = new ChannelInfo()
                {
                    ChannelId = channel,
                    Utilization = (int)channelutil,
                    BssInfo = bssinfo,
                    SignalStrength = signalstrength,
                    Noise = noise,
                };
                channelInfos.Add(key, new List<ChannelInfo>() { tmp });
            }
        }

        /// <summary>
        /// Returns the stored list itself rather than a copy, or null when nothing was recorded for
        /// that channel and band.
        /// </summary>
        public static List<ChannelInfo> FindChannelInfo(int channel, float band)
        {
            string key = channel.ToString() + "_" + band.ToString();
            if (channelInfos.ContainsKey(key))
            {
                return channelInfos[key];
            }
            return null;
        }

        public static Dictionary<string, List<ChannelInfo>> GetChannelInfos()
        {
            return channelInfos;
        }

    }
}
