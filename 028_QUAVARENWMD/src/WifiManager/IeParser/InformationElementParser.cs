namespace WifiManager.IeParser
{
    /// <summary>
    /// Reads the 802.11 information elements of a beacon: BSS Load (11), HT Operation (61), VHT Operation (192) and the
    /// HE (extension 36, its 6 GHz operation information) and EHT (extension 106) Operation elements.
    /// </summary>
    public static class InformationElementParser
    {
        public static TypeNSettings Parse(byte[] ies)
        {
            var settings = new TypeNSettings();
            for (int i = 0; ies != null && i + 2 <= ies.Length; i += 2 + ies[i + 1])
            {
                int id = ies[i], length = ies[i + 1], at = i + 2;
                if (at + length > ies.Length)
                {
                    break;
                }
                switch (id)
                {
                    case 11 when length >= 3:
                        settings.StationCount = ies[at] | ies[at + 1] << 8;
                        settings.ChannelUtilization = ies[at + 2];
                        break;
                    case 61 when length >= 2:
                        int offset = ies[at + 1] & 3;
                        settings.SecondaryChannelLower = offset == 3;
                        if ((ies[at + 1] & 4) != 0 && offset != 0 && settings.ChannelWidth < 40)
                        {
                            settings.ChannelWidth = 40;
                        }
                        break;
                    case 192 when length >= 3:
                        settings.ChannelWidth = Wider(settings.ChannelWidth, VhtWidth(ies[at], ies[at + 1], ies[at + 2]));
                        break;
                    case 255 when length >= 1:
                        settings.ChannelWidth = Wider(settings.ChannelWidth, ExtensionWidth(ies, at, length));
                        break;
                }
            }
            return settings;
        }

        private static int VhtWidth(int width, int seg0, int seg1)
        {
            if (width == 0)
            {
                return 0;
            }
            if (width == 2 || width == 3 || (seg1 != 0 && System.Math.Abs(seg1 - seg0) == 8))
            {
                return 160;
            }
            return 80;
        }

        private static int ExtensionWidth(byte[] ies, int at, int length)
        {
            int ext = ies[at];
            if (ext == 36 && length >= 7)
            {
                int parameters = ies[at + 1] | ies[at + 2] << 8 | ies[at + 3] << 16;
                int info = at + 7 + ((parameters & 1 << 14) != 0 ? 3 : 0) + ((parameters & 1 << 15) != 0 ? 1 : 0);
                if ((parameters & 1 << 17) != 0 && info + 2 <= at + length)
                {
                    return 20 << (ies[info + 1] & 3);
                }
            }
            if (ext == 106 && length >= 6 && (ies[at + 1] & 1) != 0)
            {
                int width = ies[at + 6] & 7;
                return width <= 4 ? 20 << width : 0;
            }
            return 0;
        }

        private static int Wider(int a, int b)
        {
            return a > b ? a : b;
        }
    }
}
