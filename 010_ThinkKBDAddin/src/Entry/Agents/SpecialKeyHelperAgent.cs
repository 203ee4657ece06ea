/*
 * Declares keyboard and FN-method enums and a single shared agent that watches one folder and logs
 * the full path of every file created in it. The directory setter and StartMonitor share the
 * _watcher field: StartMonitor disposes any earlier watcher before building one on the current
 * folder, and the setter calls StartMonitor again while a watch runs.
 */
namespace ThinkKBDAddin.Entry.Agents
{
    public enum KeyboardType
    {
        CS16 = 0x00,
        Retro = 0x01,
        Other = 0x02
    }
    internal enum FNMethod
    {
        FNPrimaryKey = 0x00,
        FNStickKey = 0x01,
        FNLock = 0x02,
        None = 0x03
    }

    /// <summary>
    /// Watches the folder the client names for the files its special-key helper writes there, one watch at a time.
    /// </summary>
    class SpecialKeyHelperAgent
    {
        public static SpecialKeyHelperAgent Instance { get; } = new SpecialKeyHelperAgent();

        private System.IO.FileSystemWatcher _watcher;

        private string _specialKeyFileDirectory;

        /// <summary>
        /// Setting the folder moves a running watch to it.
        /// </summary>
        public string SpecialKeyFileDirectory
        {
            get { return _specialKeyFileDirectory; }
            set
            {
                _specialKeyFileDirectory = value;
                if (IsMonitorRunning())
                {
                    StartMonitor();
                }
            }
        }

        public bool IsMonitorRunning()
        {
            // A watcher that failed to start is set to null, so this reports false after a
            // failure.
            return _watcher != null && _watcher.EnableRaisingEvents;
        }

        public bool StartMonitor()
        {
            try
            {
                _watcher?.Dispose();
                // The constructor throws for a null, empty or missing folder, which lands in the
                // catch.
                _watcher = new System.IO.FileSystemWatcher(SpecialKeyFileDirectory);
                _watcher.Created += (sender, e) => LogUtil.Logger.Info("Special key file: " + e.FullPath);
                _watcher.EnableRaisingEvents = true;
                return true;
            }
            catch (System.Exception ex)
            {
                LogUtil.Logger.Error("StartMonitor: " + ex.Message);
                _watcher = null;
                return false;
            }
        }
    }
}
