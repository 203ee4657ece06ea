/*
 * Records an interface call's input and output as info entries under the Interface logger, so
 * LogArgs("Open","a=1") logs "[INTERFACENAME]:Open [INPUT]a=1".
 */
namespace QUAVAREN.WMD.Logger
{
    public class LogInterface
    {
        public static void LogArgs(string interfacename, string args)
        {
            Log.LogInfo(Loggers.Interface,
                "[INTERFACENAME]:" + interfacename + " [INPUT]" + args);
        }

        public static void LogResults(string interfacename, string result)
        {
            Log.LogInfo(Loggers.Interface,
                "[INTERFACENAME]:" + interfacename + " [OUTPUT]" + result);
        }
    }
}
