/*
 * Routes special-purpose messages to the Special logger as info entries; only WifiInfo messages
 * are written, and calls with None or ProcessInfo are dropped.
 */
namespace QUAVAREN.WMD.Logger
{
    public enum SpecailFunctions
    {
        None,
        ProcessInfo,
        WifiInfo
    }
    public class LogSpecail
    {
        public const SpecailFunctions Current = SpecailFunctions.WifiInfo;
        public static void Log(string logstr, SpecailFunctions function)
        {
            if (SpecailFunctions.WifiInfo == function)
            {
                QUAVAREN.WMD.Logger.Log.LogInfo(Loggers.Special, logstr);
            }
        }
    }
}
