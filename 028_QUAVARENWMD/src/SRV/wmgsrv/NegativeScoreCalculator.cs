/*
 * Applies penalty items to a band's channel table for one BSS entry. A calculator holds an ordered
 * list of NegativeItem objects, and Caluclate hands the entry and the table to each item in turn.
 * The 2.4G same-AP item spreads its penalty over neighbouring channels by list index. The 5G item
 * penalizes every channel whose Id is among the entry's sub-channels. Both ignore entries whose
 * signal strength is below -85.
 */
using QUAVAREN.WMD.Models;
using QUAVAREN.WMD.wmgsrv;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QUAVAREN.WMD.SRV.wmgsrv
{
    internal abstract class NegativeScoreCalculator
    {
        private List<NegativeItem> m_NegativeItems = new List<NegativeItem>();

        internal abstract int Key
        {
            get;
        }

        internal abstract void Init();

        /// <summary>
        /// A null table is skipped silently, and items run in the order they were added.
        /// </summary>
        internal void Caluclate(BssNetworkInfo bni,ChannelScoreList cslist) 
        {
            if(cslist == null)
            {
                return;
            }
            List<ChannelScore> channelscore = cslist.GetChannelScoreList();

            foreach (NegativeItem negativeItem in m_NegativeItems)
            {
                negativeItem.Caluclate(bni,channelscore);
            }
        }

        /// <summary>
        /// NegativeItem does not override equality, so Contains compares references. Only re-adding
        /// the very same instance is prevented.
        /// </summary>
        internal void AddItem(NegativeItem ni)
        {
            if (!m_NegativeItems.Contains(ni))
            {
                m_NegativeItems.Add(ni);
            }        
        }
    }

    internal class NegativeItem
    {
        internal virtual void Caluclate(BssNetworkInfo bni, List<ChannelScore> channelscore) 
        { 
        }

    }

    internal class SameApCountNegativeItem: NegativeItem
    {
        internal int Band { get; set; }

        internal int Protocol { get; set; }

        /// <summary>
        /// Example: -86 is dropped and -85 is kept.
        /// </summary>
        protected bool IsDrop(BssNetworkInfo bni)
        {
            if (bni.SignalStrength < -85)
            {
                return true;
            }

            return false;
        }

        internal override void Caluclate(BssNetworkInfo bni, List<ChannelScore> channelscore)
        { 
        }
    }

    internal class SameApCountNegativeItem24G: SameApCountNegativeItem
    {
        internal override void Caluclate(BssNetworkInfo bni, List<ChannelScore> channelscore)
        {
            if(channelscore == null || channelscore.Count == 0)
            {
                return ;
            }

            if (IsDrop(bni))
            {
                return;
            }
            int channel = bni.ChannelId;
            int bandwidth = bni.Bandwidth;
            bool isabove = bni.IsAbove;   

            // Any bandwidth other than 20 is handled as two channels: the primary and either the
            // channel four above it (IsAbove) or four below it. Example: channel 6 with IsAbove
            // penalizes around both 6 and 10.
            if (bandwidth == 20)
            {
                SetChannelScore(channelscore, channel);
            }
            else
            {
                if (isabove)
                {
                    SetChannelScore(channelscore, channel);
                    int falsechannel = channel + 4;           
                    SetChannelScore(channelscore, falsechannel);
                }
                else
                {
                    SetChannelScore(channelscore, channel);
                    int falsechannel = channel - 4;           
                    SetChannelScore(channelscore, falsechannel);
                }
            }
        }

        /// <summary>
        /// The offsets are table indexes, with index i meaning channel i+1. Weights are 1.0 on the
        /// channel itself and 0.8, 0.6, 0.4, 0.2 on the four channels each side. Example: an AP on
        /// channel 1 adds -0.5 to channel 1, -0.4 to 2, -0.3 to 3, -0.2 to 4 and -0.1 to 5.
        /// </summary>
        private void SetChannelScore(List<ChannelScore> channelScores, int channelid)
        {
            SetChannelScore(channelScores, channelid - 1, 1f);
            SetChannelScore(channelScores, channelid - 2, 0.8f);
            SetChannelScore(channelScores, channelid - 3, 0.6f);
            SetChannelScore(channelScores, channelid - 4, 0.4f);
            SetChannelScore(channelScores, channelid - 5, 0.2f);

            SetChannelScore(channelScores, channelid, 0.8f);
            SetChannelScore(channelScores, channelid + 1, 0.6f);
            SetChannelScore(channelScores, channelid + 2, 0.4f);
            SetChannelScore(channelScores, channelid + 3, 0.2f);

        }

        private void SetChannelScore(List<ChannelScore> channelScores, int channelid, float factor)
        {
            float score = -0.5f;

            // Keeps the index inside the 13-entry 2.4G table (indexes 0 to 12), dropping
            // neighbours beyond either end.
            if (channelid < 0 || channelid > 12)
            {
                return;
            }

            channelScores[channelid].SameApNegativeScore += score * factor;
        }
    }

    internal class SameApCountNegativeItem5G: SameApCountNegativeItem
    {
        internal override void Caluclate(BssNetworkInfo bni, List<ChannelScore> channelscore)
        {
            if (channelscore == null || channelscore.Count == 0)
            {
                return;
            }

            if (IsDrop(bni))
            {
                return;
            }

            // Each qualifying BSS subtracts 0.5 from every matching channel. Example: three such
            // BSSs on one sub-channel give it -1.5.
            float negativescore = -0.5f;
            List<int> subchannels = ChannelManager.GetSubChannels(bni.ChannelId, bni.Band, bni.Bandwidth, bni.IsAbove);
            foreach (ChannelScore channelScore in channelscore)
            {
                if (subchannels.Contains(channelScore.Id))
                {
                    channelScore.SameApNegativeScore += negativescore;
                }
            }
        }
    }
}
