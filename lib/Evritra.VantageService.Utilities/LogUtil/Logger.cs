using System;
using System.Diagnostics;
using System.IO;

namespace Evritra.VantageService.Utilities.LogUtil
{
    /// <summary>
    /// Process log: each line goes to stderr and to &lt;temp&gt;/Evritra/Logs/&lt;process&gt;.log.
    /// Callers write either <c>Logger.Info(text)</c> or <c>Logger.Info()?.Invoke(text)</c>.
    /// </summary>
    public class Logger
    {
        protected Logger()
        {
        }

        private static readonly object Sync = new object();

        private static string LogFile = CreateLogFile();

        public static void Trace(string message) => Write("TRACE", message);

        public static void Debug(string message) => Write("DEBUG", message);

        public static void Info(string message) => Write("INFO", message);

        public static void Warn(string message) => Write("WARN", message);

        public static void Error(string message) => Write("ERROR", message);

        public static void Fatal(string message) => Write("FATAL", message);

        /// <summary>
        /// The level callers of <c>Logger.Log(Logger.Level.Info, text)</c> name, and the logger's level (033 names it LogLevel):
        /// from Off, writing nothing, to Trace, writing every line; Always and Verbose lines are written unless the level is Off.
        /// </summary>
        public enum Level { Off, Fatal, Error, Warn, Info, Debug, Trace, Always, Verbose, INFO = Info, ERROR = Error, Warning = Warn }

        private static readonly string[] LevelNames = { "OFF", "FATAL", "ERROR", "WARN", "INFO", "DEBUG", "TRACE", "ALWAYS", "VERBOSE" };

        public static void Log(Level level, string message) => Write(LevelNames[(int)level], message);

        public static Action<string> Trace() => Trace;

        public static Action<string> Debug() => Debug;

        public static Action<string> Info() => Info;

        private static string CreateLogFile(string name = null)
        {
            try
            {
                var folder = Path.Combine(Path.GetTempPath(), "Evritra", "Logs");
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, (name ?? Process.GetCurrentProcess().ProcessName) + ".log");
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void Write(string level, string message)
        {
            if (_level == Level.Off || (System.Enum.TryParse(level, true, out Level named) && named <= Level.Trace && named > _level))
            {
                return;
            }

            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
            lock (Sync)
            {
                Console.Error.WriteLine(line);
                try
                {
                    if (LogFile != null)
                    {
                        File.AppendAllText(LogFile, line + Environment.NewLine);
                    }
                }
                catch (Exception)
                {
                    // The log is best effort; stderr already has the line.
                }
            }
        }

        private static Level _level = Level.Trace;

        /// <summary>
        /// The most detailed level written (every level unless a caller set another); Off writes nothing.
        /// </summary>
        public static Level CurrentLevel => _level;

        public static void SetLevel(Level level) => _level = level;

        /// <summary>
        /// Later lines go to the writer's file, at most as detailed as <paramref name="level"/>.
        /// </summary>
        public static void Setup(FileWriter writer, Level level)
        {
            lock (Sync)
            {
                LogFile = writer.Open();
                _level = level;
            }
        }

        /// <summary>
        /// Names the process's log: later lines go to &lt;temp&gt;/Evritra/Logs/&lt;name&gt;.log.
        /// </summary>
        public static void Setup(string name)
        {
            LogFile = CreateLogFile(name);
        }
    }
}
