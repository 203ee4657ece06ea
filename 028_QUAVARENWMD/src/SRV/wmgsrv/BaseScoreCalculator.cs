namespace QUAVAREN.WMD.SRV.wmgsrv
{
    /// <summary>
    /// Gives every channel of one band's table its starting score, from which the negative items subtract. Key pairs it
    /// with the band's channel table and negative calculator.
    /// </summary>
    internal abstract class BaseScoreCalculator
    {
        internal abstract int Key { get; }

        /// <summary>Starting score of a channel of this band: wider, less crowded bands start higher.</summary>
        protected abstract float BaseScore { get; }

        internal void Calculate(ChannelScoreList cslist)
        {
            foreach (ChannelScore cs in cslist.GetChannelScoreList())
            {
                cs.BaseScore = BaseScore;
            }
        }
    }

    internal class BaseScoreCalculator24G : BaseScoreCalculator
    {
        internal override int Key => 0;
        protected override float BaseScore => 70;
    }

    internal class BaseScoreCalculator5G : BaseScoreCalculator
    {
        internal override int Key => 1;
        protected override float BaseScore => 85;
    }

    internal class BaseScoreCalculator6G : BaseScoreCalculator
    {
        internal override int Key => 2;
        protected override float BaseScore => 95;
    }
}
