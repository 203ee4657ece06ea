using System;

using rpcLogger = Evritra.VantageService.Utilities.LogUtil.Logger;

namespace VantageMCPServer.Utils
{
    class Logger
    {
        /// <summary>
        /// Sets up the service logger once, before the first message.
        /// </summary>
        static Logger()
        {
            // Init lib
            rpcLogger.Setup("VantageMCPServer");
        }

        /// <summary>
        /// stdout carries the protocol messages, so any log text there would corrupt the stream;
        /// diagnostics go to stderr only.
        /// </summary>
        private static void StdioLog(string level, string message)
        {
            // MCP use stdio to communicate, we cannot print to stdout
            // VANTAGEBE-28249 should use stderr
            Console.Error.WriteLine($"[{level}]: " + message);
        }

        /// <summary>
        /// Each message goes both to stderr and to the service log.
        /// </summary>
        public static void Log(string message)
        {
            // MCP use stdio to communicate, we cannot print to stdout
            StdioLog("info",message);

            rpcLogger.Info(message);
        }

        public static void Info(string message) => Log(message);

        public static void Warn(string message)
        {
            StdioLog("warn", message);

            rpcLogger.Warn(message);
        }

        public static void Error(string message)
        {
            StdioLog("error",message);

            rpcLogger.Error(message);
        }
    }
}
