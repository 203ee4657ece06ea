/*
 * Two stateless helpers: one reports whether Newtonsoft can parse a string as a JSON object, and
 * the other routes a level string to the matching Logger call.
 */
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json.Linq;


public static class CommonTool
{
    public static bool IsJson(string input)
    {
        try
        {
            // Only a JSON object parses here, so a JSON array or a bare value fails too, is caught
            // and yields false.
            JObject.Parse(input);
        }
        catch
        {
            return false;
        }
        return true;
    }

    public static void WriteLog(string level, string log)
    {
        switch (level)
        {
            case "LOG_INFO":
                Logger.Info(log);
                return;
            case "LOG_DEBUG":
                Logger.Debug(log);
                return;
            case "LOG_WARNING":
                Logger.Warn(log);
                return;
            case "LOG_TRACE":
                Logger.Trace(log);
                return;
            case "LOG_ERROR":
                Logger.Error(log);
                return;
            // Level strings match exactly and are case-sensitive, so "log_info" or an unknown
            // level still gets logged, at Info.
            default:
                Logger.Info(log);
                return;
        }
    }
}
