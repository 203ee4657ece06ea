namespace Evritra.VantageService.Utilities.LogUtil
{
    /// <summary>
    /// Log levels from the fewest lines to the most: a level is written when it is at most Logger.CurrentLevel.
    /// </summary>
    public enum LogLevel
    {
        Off,
        Fatal,
        Error,
        Warn,
        Info,
        Debug,
        Trace,
    }
}
