/*
 * Supplies the Key 0 penalty items, which run for each BSS entry in the order same-AP count,
 * utilization, noise.
 */
namespace QUAVAREN.WMD.SRV.wmgsrv
{
    internal class NegativeScoreCalculator24G: NegativeScoreCalculator
    {
        internal override int Key
        {
            get
            {
                return 0;
            }
        }

        internal override void Init()
        {
            AddItem(new SameApCountNegativeItem24G());
            AddItem(new UtilNegativeItem24G());
            AddItem(new NoiseNegativeItem24G());
        }
    }
}
