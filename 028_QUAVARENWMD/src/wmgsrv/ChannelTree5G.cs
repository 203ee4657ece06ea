using System.Collections.Generic;

namespace QUAVAREN.WMD.wmgsrv
{
    /// <summary>
    /// The 5 GHz channel plan as a tree of blocks: 20 MHz channels pair into 40, 40 into 80 and 80 into 160 MHz channels,
    /// counted from channel 36 (UNII-1 to UNII-2e) and from 149 (UNII-3 and up).
    /// </summary>
    public class ChannelTree5G
    {
        /// <summary>The 20 MHz channels that a channel of the given width, holding this primary channel, spans.</summary>
        public List<int> GetSubChannels(int channelid, int bandwidth)
        {
            int count = bandwidth / 20;
            if (count <= 1)
            {
                return new List<int> { channelid };
            }
            int first = channelid >= 149 ? 149 : 36;
            int start = (channelid - first) / (4 * count) * (4 * count) + first;
            var subchannels = new List<int>();
            for (int i = 0; i < count; i++)
            {
                subchannels.Add(start + 4 * i);
            }
            return subchannels;
        }
    }
}
