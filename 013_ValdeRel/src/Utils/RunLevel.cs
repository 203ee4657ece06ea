/*
 * Run levels: None is 0 and HighestAvailable is 1.
 */
using System.Management;
using Evritra.VantageService.Utilities;

namespace ValdeRel.Utils
{
    public enum RunLevel
    {
        None = 0x0,
        HighestAvailable = 0x1,
    }
}
