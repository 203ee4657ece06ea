/*
 * Names three features, with fixed numeric values 0, 1 and 2.
 */
namespace QUAVAREN.WMD.Models
{
    public enum Features
    {
        WifiScan = 0
, PrioritySetting = 1,
        CurrentWindowPrioritySetting = 2
    }
}
