/*
 * Sets each channel's noise penalty from a BSS entry's noise value. The 2.4G item writes, by
 * index, the primary channel and, for non-20 bandwidth, the channel four above or below it. The 5G
 * item writes every entry whose Id is in the entry's sub-channels. Both assign rather than add, so
 * the entry processed last for a channel decides its value.
 */
using QUAVAREN.WMD.Models;
using QUAVAREN.WMD.wmgsrv;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QUAVAREN.WMD.SRV.wmgsrv
{
    /// <summary>
    /// Derives from UtilNegativeItem only for its IsDrop check, which skips entries with signal
    /// strength below -85.
    /// </summary>
    internal class NoiseNegativeItem24G:UtilNegativeItem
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
                SetChannelNoise(channelscore, channel, bni.Noise);
            }
            else
            {
                if (isabove)
                {
                    SetChannelNoise(channelscore, channel, bni.Noise);                 
                    int falsechannel = channel + 4;
                    SetChannelNoise(channelscore, falsechannel, bni.Noise);
                }
                else
                {
                    SetChannelNoise(channelscore, channel, bni.Noise);
                    int falsechannel = channel - 4;
                    SetChannelNoise(channelscore, falsechannel, bni.Noise);
                }
            }
        }

        private void SetChannelNoise(List<ChannelScore> channelScores, int channelid, int noise)
        {
            if(noise == 0)
            {
                return;
            }
            // This range check works on the channel number 1 to 13, and the index is channel minus
            // one. The same-AP and utilization items instead check the index itself.
            if (channelid < 1 || channelid > 13)
            {
                return;
            }

            int score = 0;
            if (noise > -86)
            {
                // Example: noise -80 gives -86 - (-80) = -6. Noise -90 is at or below the
                // threshold and gives 0, which still overwrites an earlier penalty on that
                // channel.
                score = -86 - noise;
            }         

            channelScores[channelid - 1].NoiseNegativeScore = score;
        }
    }

    internal class NoiseNegativeItem5G: NegativeItem
    {
        internal override void Caluclate(BssNetworkInfo bni, List<ChannelScore> channelscore)
        {
            // No signal-strength filter or empty-table check is applied in this item. A noise of
            // exactly 0 leaves all scores unchanged.
            int noise = bni.Noise;

            if(noise == 0)
            {
                return ;
            }

            List<int> subchannels = ChannelManager.GetSubChannels(bni.ChannelId, bni.Band, bni.Bandwidth, bni.IsAbove);

            foreach (ChannelScore channelScore in channelscore)
            {
                if (subchannels.Contains(channelScore.Id))
                {
                    SetChannelUtil(channelScore, noise);
                }
            }
        }

        private void SetChannelUtil(ChannelScore channelScore, int noise)
        {

            if(noise == 0)
            {
                return;
            }
            int score = 0;
            if (noise > -90)
            {
                // Example: noise -80 gives -90 - (-80) = -10, and anything at or below -90 gives
                // 0.
                score = -90 - noise;
            }

            channelScore.NoiseNegativeScore = score;
        }
    }
}
