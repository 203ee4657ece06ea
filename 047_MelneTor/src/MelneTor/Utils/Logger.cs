/*
 * Buffers log messages in two in-memory queues and writes them to timestamped text files from
 * background loops, so callers do not wait on disk I/O. Log and LogWebapp build an entry, enqueue
 * it and signal an event. Each queue has its own endless loop, started with Task.Run, that wakes
 * on that event or every 30 seconds, drains its queue and appends one line per entry. Initialize
 * must succeed first: it resolves the log directory under the local application data folder and
 * turns logging off if the expected parent logs folder is missing. Before each write the loop
 * checks the file and starts a new one when it reaches 10 MB or is gone.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Text;

namespace MelneTor.Utils
{
    /// <summary>
    /// All state is static, so every caller in the process shares the same queues, files and worker
    /// loops.
    /// </summary>
    public static class Logger
    {
        // 日志条目结构
        private struct LogEntry
        {
            /// <summary>
            /// Set on the calling thread, so a line shows when Log was called, not when the worker
            /// wrote it.
            /// </summary>
            public DateTime Timestamp { get; set; }
            public Level LogLevel { get; set; }
            /// <summary>
            /// Only Log fills this; LogWebapp leaves it at 0, and its line format omits it.
            /// </summary>
            public int ThreadId { get; set; }
            public string Message { get; set; }
        }

        // 核心组件
        private static readonly ConcurrentQueue<LogEntry> _logQueue = new ConcurrentQueue<LogEntry>();
        /// <summary>
        /// An AutoResetEvent releases one wait per Set, and several Sets before the wait merge into
        /// one; nothing is lost because each wake drains the whole queue.
        /// </summary>
        private static readonly AutoResetEvent _signal = new AutoResetEvent(false);
        /// <summary>
        /// Keeps a second ProcessLogQueue call from running a second loop; it is cleared in the
        /// finally block if the loop ever exits.
        /// </summary>
        private static bool _isProcessing = false;
        private static readonly object _logFileLock = new object();

        private static string _logDirectory;
        private static string _currentLogFilePath;
        /// <summary>
        /// 10 * 1024 * 1024 = 10,485,760 bytes. The size is checked before each write with &gt;=,
        /// so a file can go past this by the one line written after the last check.
        /// </summary>
        private const long MaxLogFileSize = 10 * 1024 * 1024; // 10MB
        private static volatile bool _isInitializing = false;
        private static volatile bool _isInitialized = false;
        /// <summary>
        /// Once set by Initialize, nothing here clears it, so Log drops every later entry.
        /// </summary>
        private static volatile bool _disable_log = false;
        /// <summary>
        /// Guards initialization and the assignment of both file path fields.
        /// </summary>
        private static readonly object _initLock = new object();

        // webapp相关的独立日志组件
        private static readonly ConcurrentQueue<LogEntry> _webappLogQueue = new ConcurrentQueue<LogEntry>();
        private static readonly AutoResetEvent _webappSignal = new AutoResetEvent(false);
        private static bool _isWebappProcessing = false;
        /// <summary>
        /// Stays empty until the first LogWebapp call; that emptiness is what triggers file
        /// creation and the start of the webapp worker.
        /// </summary>
        private static string _webappLogFilePath;

        private static void CreateWebappLogFile()
        {
            try
            {
                // Time stamp resolved to the second, giving names like
                // EvritraMachineFixWindowWebapp_yyyyMMdd_HHmmss.log.
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string fileName = $"EvritraMachineFixWindowWebapp_{timestamp}.log";
                lock (_initLock)
                {
                    _webappLogFilePath = Path.Combine(_logDirectory, fileName);
                }

                // Taking the shared write lock keeps the header from mixing with appends made by
                // either worker.
                lock (_logFileLock)
                {
                    // Append is false, so an existing file with the same name is truncated before
                    // the header is written.
                    using (var writer = new StreamWriter(_webappLogFilePath, false, Encoding.UTF8))
                    {
                        writer.WriteLine($"=== EvritraMachineFixWindowWebapp Log Started at {DateTime.Now} ===");
                        writer.WriteLine($"=== System Info: {Environment.OSVersion}, CLR: {Environment.Version} ===");
                        writer.WriteLine();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors only reach debug output. The path may already be set, so the worker keeps
                // aiming at it, and the next size check recreates the file if it does not exist.
                System.Diagnostics.Debug.WriteLine($"Failed to create webapp log file: {ex.Message}");
            }
        }

        private static void ProcessWebappLogQueue()
        {
            if (_isWebappProcessing) return;

            _isWebappProcessing = true;
            try
            {
                while (true) // 无限工作线程
                {
                    // Returns either when LogWebapp signals or after the 30-second timeout; in
                    // both cases the queue is then drained.
                    _webappSignal.WaitOne(30000); // 30秒检查周期

                    while (_webappLogQueue.TryDequeue(out var logEntry))
                    {
                        try
                        {
                            // Runs once per entry and may switch _webappLogFilePath to a new file
                            // before this entry is written.
                            CheckWebappLogFileSize();

                            lock (_logFileLock)
                            {
                                // The file is opened and closed for each entry, so each line is
                                // flushed to disk before the lock is released.
                                using (var writer = new StreamWriter(_webappLogFilePath, true, Encoding.UTF8))
                                {
                                    writer.WriteLine($"{logEntry.Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{logEntry.LogLevel}] {logEntry.Message}");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed write drops only this entry; the loop goes on with the next
                            // one.
                            System.Diagnostics.Debug.WriteLine($"Failed to write webapp log entry: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Webapp log queue processing error: {ex.Message}");
            }
            finally
            {
                _isWebappProcessing = false;
            }
        }

        private static void CheckWebappLogFileSize()
        {
            try
            {
                // An empty path or a deleted file is treated like a full one: a new file is
                // created.
                if (!string.IsNullOrEmpty(_webappLogFilePath) && File.Exists(_webappLogFilePath))
                {
                    var fileInfo = new FileInfo(_webappLogFilePath);
                    if (fileInfo.Length >= MaxLogFileSize)
                    {
                        CreateWebappLogFile();
                    }
                }
                else
                {
                    CreateWebappLogFile();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error checking webapp log file size: {ex.Message}");
            }
        }

        public static void LogWebapp(Level level, string message)
        {
            try
            {
                // 自动初始化
                if (!_isInitialized && !_isInitializing)
                {
                    string defaultLocalAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    Initialize(defaultLocalAppDataPath);
                }

                // 如果webapp日志文件还未创建，先创建
                if (string.IsNullOrEmpty(_webappLogFilePath))
                {
                    CreateWebappLogFile();
                    // 启动webapp日志处理线程
                    Task.Run(() => ProcessWebappLogQueue());
                }

                var logEntry = new LogEntry
                {
                    Timestamp = DateTime.Now,
                    LogLevel = level,
                    Message = message
                };

                _webappLogQueue.Enqueue(logEntry);
                // Signalled after Enqueue so the woken worker finds the entry.
                _webappSignal.Set();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"LogWebapp method failed: {ex.Message}");
            }
        }
        
        public static void Initialize(string localAppDataPath)
        {
            // Fast check without the lock; the same condition is repeated inside the lock so only
            // one thread runs the setup.
            if (_disable_log || _isInitialized || _isInitializing)
                return;

            lock (_initLock)
            {
                if (_disable_log || _isInitialized || _isInitializing)
                    return;

                _isInitializing = true;

                try
                {
                    // The parent logs folder is never created here. If it is absent, logging is
                    // turned off for good, and the return still passes through finally.
                    if (!Directory.Exists(Path.Combine(localAppDataPath, "Evritra\\Vantage\\logs")))
                    {
                        _disable_log = true;
                        return;
                    }

                    // Only this last subfolder is created if missing.
                    _logDirectory = Path.Combine(localAppDataPath, "Evritra\\Vantage\\logs\\CalmeZo");

                    // 确保日志目录存在
                    if (!Directory.Exists(_logDirectory))
                    {
                        Directory.CreateDirectory(_logDirectory);
                    }

                    // 创建新的日志文件
                    CreateNewLogFile();

                    // 启动异步处理线程
                    Task.Run(() => ProcessLogQueue());

                    // Set only after the file and worker exist. If anything above throws, it stays
                    // false and the next Log call tries again.
                    _isInitialized = true;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Logger initialization failed: {ex.Message}");
                }
                finally
                {
                    // Cleared on every exit, including the early return and exceptions, so a
                    // failed attempt does not block later ones.
                    _isInitializing = false;
                }
            }
        }
        
        private static void CreateNewLogFile()
        {
            try
            {
                // Same naming scheme as the webapp file, with a different prefix; append false
                // truncates a file with the same name.
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string fileName = $"EvritraMachineFixWindow_{timestamp}.log";
                lock (_initLock)
                {
                    _currentLogFilePath = Path.Combine(_logDirectory, fileName);
                }

                // 安全地写入文件头
                lock (_logFileLock)
                {
                    using (var writer = new StreamWriter(_currentLogFilePath, false, Encoding.UTF8))
                    {
                        writer.WriteLine($"=== EvritraMachineFixWindow Log Started at {DateTime.Now} ===");
                        writer.WriteLine($"=== System Info: {Environment.OSVersion}, CLR: {Environment.Version} ===");
                        writer.WriteLine();
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to create log file: {ex.Message}");
            }
        }
        
        private static void CheckLogFileSize()
        {
            try
            {
                // A file that is missing or has no path set is replaced just like one that has
                // reached the size limit.
                if (!string.IsNullOrEmpty(_currentLogFilePath) && File.Exists(_currentLogFilePath))
                {
                    var fileInfo = new FileInfo(_currentLogFilePath);
                    if (fileInfo.Length >= MaxLogFileSize)
                    {
                        CreateNewLogFile();
                    }
                }
                else
                {
                    CreateNewLogFile();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error checking log file size: {ex.Message}");
            }
        }
        
        private static void ProcessLogQueue()
        {
            // Not atomic with the assignment below; it only stops a second call that arrives once
            // the loop is already running.
            if (_isProcessing) return; // 防止重复启动
            
            _isProcessing = true;
            try
            {
                while (true) // 无限工作线程
                {
                    // Wakes on a Log signal or after 30 seconds, then empties the queue before
                    // waiting again.
                    _signal.WaitOne(30000); // 30秒检查周期

                    while (_logQueue.TryDequeue(out var logEntry))
                    {
                        try
                        {
                            // May rotate to a new file, so _currentLogFilePath is read again
                            // inside the lock below.
                            CheckLogFileSize();
                            
                            // 安全地写入日志文件
                            lock (_logFileLock)
                            {
                                using (var writer = new StreamWriter(_currentLogFilePath, true, Encoding.UTF8))
                                {
                                    // Line layout: local time with milliseconds, managed thread
                                    // id, level name, then the message.
                                    writer.WriteLine($"{logEntry.Timestamp:yyyy-MM-dd HH:mm:ss.fff} [tid:{logEntry.ThreadId}] [{logEntry.LogLevel}] {logEntry.Message}");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine($"Failed to write log entry: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Log queue processing error: {ex.Message}");
            }
            finally
            {
                _isProcessing = false;
            }
        }
        
        /// <summary>
        /// Entry point for callers. It never throws: failures go to debug output, and entries are
        /// dropped while logging is disabled or not initialized.
        /// </summary>
        public static void Log(Level level, string message)
        {
            try
            {
                // 自动初始化
                if (!_isInitialized && !_isInitializing)
                {
                    string defaultLocalAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    Initialize(defaultLocalAppDataPath);
                }
                
                // Built before the disabled check, so the timestamp and thread id are taken even
                // when the entry is then thrown away.
                var logEntry = new LogEntry
                {
                    Timestamp = DateTime.Now,
                    LogLevel = level,
                    ThreadId = Thread.CurrentThread.ManagedThreadId,
                    Message = message
                };
                
                // An entry is still queued while another thread is in the middle of Initialize;
                // the worker picks it up once it starts.
                if (_disable_log || (!_isInitialized && !_isInitializing))
                    return;

                _logQueue.Enqueue(logEntry);
                _signal.Set(); // 通知处理线程有新日志
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Log method failed: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Listed from least to most severe. No filtering is done here, and the member name is
        /// written into each line as it stands.
        /// </summary>
        public enum Level
        {
            Trace,
            Debug,
            Info,
            Warn,
            Error,
            Fatal
        }
    }
}
