/*
 * Collects utilization samples into each channel's UtilList; ChannelScore.CalculateChannelScore
 * later takes the maximum of that list as its penalty. The 2.4G item spreads a weighted copy of a
 * BSS entry's utilization over the channel and four neighbours on each side, by table index. The
 * 5G item adds the raw value to every entry whose Id is in the entry's sub-channels. Entries with
 * signal strength below -85 contribute nothing.
 */
using QUAVAREN.WMD.Models;
using QUAVAREN.WMD.wmgsrv;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QUAVAREN.WMD.SRV.wmgsrv
{
    internal class UtilNegativeItem : NegativeItem
    {
        /// <summary>
        /// Shared by the utilization items and the 2.4G noise item.
        /// </summary>
        protected bool IsDrop(BssNetworkInfo bni)
        {
            if (bni.SignalStrength < -85)
            {
                return true;
            }

            return false;
        }
    }

    internal class UtilNegativeItem24G : UtilNegativeItem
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

            int channel = bni.ChannelId;
            int bandwidth = bni.Bandwidth;
            bool isabove = bni.IsAbove;

            if (bandwidth == 20)
            {
                SetChannelUtil(channelscore, channel, bni.Utilization);
            }
            else
            {
                if (isabove)
                {
                    SetChannelUtil(channelscore, channel, bni.Utilization);
                    int falsechannel = channel + 4;
                    SetChannelUtil(channelscore, falsechannel, bni.Utilization);
                }
                else
                {
                    SetChannelUtil(channelscore, channel, bni.Utilization);
                    int falsechannel = channel - 4;
                    SetChannelUtil(channelscore, falsechannel, bni.Utilization);
                }
            }
        }

        /// <summary>
        /// Index i is channel i+1, so weights are 1.0 on the channel and 0.8 down to 0.2 on the
        /// four channels each side. Example: utilization 0.5 on channel 6 adds 0.5 to channel 6,
        /// 0.4 to 5 and 7, and 0.1 to 2 and 10.
        /// </summary>
        private void SetChannelUtil(List<ChannelScore> channelScores, int channelid, float util)
        {
            SetChannelUtil(channelScores, channelid - 1, util, 1f);
            SetChannelUtil(channelScores, channelid - 2, util, 0.8f);
            SetChannelUtil(channelScores, channelid - 3, util, 0.6f);
            SetChannelUtil(channelScores, channelid - 4, util, 0.4f);
            SetChannelUtil(channelScores, channelid - 5, util, 0.2f);

            SetChannelUtil(channelScores, channelid, util, 0.8f);
            SetChannelUtil(channelScores, channelid + 1, util, 0.6f);
            SetChannelUtil(channelScores, channelid + 2, util, 0.4f);
            SetChannelUtil(channelScores, channelid + 3, util, 0.2f);
        }

        private void SetChannelUtil(List<ChannelScore> channelScores, int channelid, float util, float factor)
        {
            // Drops indexes outside the 13-entry table, such as neighbours below channel 1 or
            // above channel 13.
            if (channelid < 0 || channelid > 12)
            {
                return;
            }
            if (channelScores[channelid].UtilList == null)
            {
                channelScores[channelid].UtilList = new List<float>();
            }

            channelScores[channelid].UtilList.Add(util * factor);
        }
    }

    internal class UtilNegativeItem5G : UtilNegativeItem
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
            float util = bni.Utilization;
            List<int> subchannels = ChannelManager.GetSubChannels(bni.ChannelId, bni.Band, bni.Bandwidth, bni.IsAbove);
            foreach (ChannelScore channelScore in channelscore)
            {
                if (subchannels.Contains(channelScore.Id))
                {
                    // The list is created for every matching channel even when util is not
                    // positive. A non-null empty list makes CalculateChannelScore apply its 0.3
                    // default.
                    if (channelScore.UtilList == null)
                    {
                        channelScore.UtilList = new List<float>();
                    }

                    if(util > 0)
                    {
                        channelScore.UtilList.Add(util);
                    }
                    
                }
            }
        }
    }
}
