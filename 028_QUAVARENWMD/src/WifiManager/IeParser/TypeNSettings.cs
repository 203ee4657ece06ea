namespace WifiManager.IeParser
{
    /// <summary>What a BSS's information elements say of its channel: width, secondary channel side and load.</summary>
    public class TypeNSettings
    {
        /// <summary>Operating width in MHz (20, 40, 80, 160 or 320).</summary>
        public int ChannelWidth { get; set; } = 20;

        /// <summary>The 40 MHz secondary channel lies below the primary one.</summary>
        public bool SecondaryChannelLower { get; set; }

        /// <summary>Channel utilization from the BSS Load element, 0-255; 0 when the BSS sends none.</summary>
        public int ChannelUtilization { get; set; }

        public int StationCount { get; set; }
    }
}
