using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tvsu.Beans;
using Tvt.XmlPackageProcessor;

namespace Tvsu.Engine
{
    /// <summary>
    /// The engine's updates with their states (status, install date, matched hardware id). They are the updates
    /// the last search saved (PluginDataBase, in the session folder); each change is saved there at once.
    /// </summary>
    public sealed class DataBase
    {
        private static readonly Lazy<DataBase> _instance = new Lazy<DataBase>(() => new DataBase());

        private readonly object _sync = new object();
        private Dictionary<string, Update> _updates = new Dictionary<string, Update>();
        private Dictionary<Update, string> _folders = new Dictionary<Update, string>();

        /// <summary>When set, loading starts from no updates (the saved ones are dropped).</summary>
        public static bool bClear { get; set; }

        public static DataBase Instance => _instance.Value;

        private DataBase()
        {
            LoadUpdateData();
        }

        public void LoadUpdateData()
        {
            lock (_sync)
            {
                _updates = new Dictionary<string, Update>();
                _folders = new Dictionary<Update, string>();
                if (!bClear)
                {
                    PluginDataBase.Instance.GetPluginDataBase(ref _updates, ref _folders);
                }
            }
        }

        /// <summary>The stored copy of the update (the same id), or the update itself when none is stored.</summary>
        public Update GetUpdate(Update update)
        {
            lock (_sync)
            {
                Update stored;
                return update != null && update.Id != null && _updates.TryGetValue(update.Id, out stored) ? stored : update;
            }
        }

        public ArrayList GetUpdateWithStatus(UpdateStatus status)
        {
            lock (_sync)
            {
                return new ArrayList(_updates.Values.Where(u => u.Status == status).ToList());
            }
        }

        public void ChangeStatus(Update update, UpdateStatus status) => Change(update, u => u.Status = status);

        /// <summary>Sets the install date to now, or clears it.</summary>
        public void ChangeInstallDate(Update update, bool clear) => Change(update, u => u.InstallDate = clear ? 0 : DateTime.Now.Ticks);

        /// <summary>Records the hardware id the update was matched to (its first PnP id), or clears it.</summary>
        public void ChangeHardwareId(Update update, bool clear) => Change(update, u => u.HardwareId = clear ? null : u.PnpIds?.FirstOrDefault());

        /// <summary>Whether a package that forces a restart is installed and waits for that restart.</summary>
        public bool IsRebootTaskpendingForForcePackage()
        {
            lock (_sync)
            {
                return _updates.Values.Any(u => u.Package?.Reboot?.Type == RebootType.Forced &&
                    (u.Status == UpdateStatus.INSTALL_PENDING || u.Status == UpdateStatus.INSTALL_AFTER_REBOOT || u.Status == UpdateStatus.DISM_Success_REBOOT_REQUIRED));
            }
        }

        public void ReloadUpdates(Update[] updates)
        {
            lock (_sync)
            {
                _updates = (updates ?? new Update[0]).GroupBy(u => u.Id).ToDictionary(g => g.Key, g => g.First());
                _folders = _updates.Values.ToDictionary(u => u, u => u.LocalPath);
                Save();
            }
        }

        public void DeleteExpiredAndNotSupportedUpdates() => Remove(u => u.Status == UpdateStatus.EXPIRED || u.Status == UpdateStatus.NOT_SUPPORTED);

        public void DeletePauseUpdates() => Remove(u => u.Status == UpdateStatus.INSTALL_PAUSE_CANCEL || u.Status == UpdateStatus.INSTALL_PAUSE_CANCEL_DEFERRED);

        public void ShutDownDataBase()
        {
            lock (_sync)
            {
                Save();
            }
        }

        private void Change(Update update, Action<Update> change)
        {
            if (update == null)
            {
                return;
            }
            lock (_sync)
            {
                change(update);
                Update stored;
                if (update.Id != null && _updates.TryGetValue(update.Id, out stored) && !ReferenceEquals(stored, update))
                {
                    change(stored);
                }
                Save();
            }
        }

        private void Remove(Func<Update, bool> which)
        {
            lock (_sync)
            {
                foreach (var update in _updates.Values.Where(which).ToList())
                {
                    _updates.Remove(update.Id);
                    _folders.Remove(update);
                }
                Save();
            }
        }

        private void Save()
        {
            PluginDataBase.Instance.SavePluginDatabase(_updates, _folders);
        }
    }
}
