using System.Collections.Generic;

namespace QUAVAREN.WMD.wmgsrv
{
    /// <summary>
    /// The 6 GHz channel plan: 20 MHz channels 1, 5, ... 233 grouped into 40, 80, 160 and 320 MHz channels. 320 MHz has two
    /// overlapping plans: the first starts at channel 1 (isabove), the second 160 MHz higher, at channel 33.
    /// </summary>
    public class ChannelTable6G
    {
        public List<int> GetSubChannels(int channelid, int bandwidth, bool isabove)
        {
            int count = bandwidth / 20;
            if (count <= 1)
            {
                return new List<int> { channelid };
            }
            int first = count == 16 && !isabove ? 33 : 1;
            int span = 4 * count;
            int start = channelid < first ? first : (channelid - first) / span * span + first;
            var subchannels = new List<int>();
            for (int i = 0; i < count; i++)
            {
                subchannels.Add(start + 4 * i);
            }
            return subchannels;
        }
    }
}
