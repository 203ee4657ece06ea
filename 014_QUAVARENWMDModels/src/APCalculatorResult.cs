/*
 * Holds the per-factor ratios and same-channel AP count behind one network's score, stored in
 * BssNetworkInfo.CalulateResult.
 */
namespace QUAVAREN.WMD.Models
{
    public class APCalculatorResult
    {
        public int SameAPCount { get; set; }

        public double Utilization { set; get; }

        public double NoiseRatio { set; get; }
        public double SignalRatio { set; get; }

        public double CongestionRatio { set; get; }
        public double ProtocolRatio { set; get; }
        public double SameChAPCountRatio { set; get; }
    }
}
