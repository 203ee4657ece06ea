/*
 * Power modes numbered implicitly from 0, so BestPowerEfficiency is 0 and EvritraSensorAccessory
 * is 4.
 */
namespace ValdeRel.Models.Enums
{
    public enum PowerMode
    {
        BestPowerEfficiency,
        Balanced,
        BestPerformance,
        Unknown,
        EvritraSensorAccessory
    }
}
