/*
 * Supplies the Key 1 penalty items, which run in the order same-AP count, utilization, noise, all
 * matching channels by sub-channel Id.
 */
namespace QUAVAREN.WMD.SRV.wmgsrv
{
    internal class NegativeScoreCalculator5G: NegativeScoreCalculator
    {
        internal override int Key
        {
            get
            {
                return 1;
            }
        }

        internal override void Init() 
        {
            AddItem(new SameApCountNegativeItem5G());
            AddItem(new UtilNegativeItem5G());
            AddItem(new NoiseNegativeItem5G());
        }
    }
}
