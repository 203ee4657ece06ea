/*
 * Supplies the Key 2 penalty items, using the same Id-based item types as Key 1 in the same order.
 */
namespace QUAVAREN.WMD.SRV.wmgsrv
{
    internal class NegativeScoreCalculator6G: NegativeScoreCalculator
    {
        internal override int Key
        {
            get
            {
                return 2;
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
