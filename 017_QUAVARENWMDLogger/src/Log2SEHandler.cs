/*
 * Delivers log lines to subscribers through one event; the first overload wraps level and text in
 * a LogInfoArgs, and the second raises a prepared one.
 */
using System;

namespace QUAVAREN.WMD.Logger
{
    public class Log2SEHandler
    {
        public event EventHandler<LogInfoArgs> OnLogReceived;
        public void FireLogReceived(int level, string message)
        {
            LogInfoArgs args = new LogInfoArgs(level, message);
            // Copying the delegate to a local first means a subscriber removed on another thread
            // after the null test cannot cause a null invocation.
            EventHandler<LogInfoArgs> handle = OnLogReceived;
            if (handle != null)
            {
                handle(this, args);
            }
        }

        public void FireLogReceived(LogInfoArgs logMessage)
        {
            EventHandler<LogInfoArgs> handle = OnLogReceived;
            if (handle != null)
            {
                handle(this, logMessage);
            }
        }
    }
}
