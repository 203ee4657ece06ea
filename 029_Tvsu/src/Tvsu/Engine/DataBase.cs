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
    /// the last search saved (PluginDataBase, in the session folder): each call reads them there, and each change
    /// is saved there at once, so the store always shows the latest search.
    /// </summary>
    public sealed class DataBase
    {
        private static readonly Lazy<DataBase> _instance = new Lazy<DataBase>(() => new DataBase());

        private readonly object _sync = new object();

        /// <summary>When set, the next LoadUpdateData drops the saved updates.</summary>
        public static bool bClear { get; set; }

        public static DataBase Instance => _instance.Value;

        private DataBase()
        {
        }

        public void LoadUpdateData()
        {
            if (bClear)
            {
                CleanDatabase();
            }
        }

        /// <summary>The stored copy of the update (the same id), or the update itself when none is stored.</summary>
        public Update GetUpdate(Update update)
        {
            return Use(false, (updates, folders) =>
            {
                Update stored;
                return update != null && update.Id != null && updates.TryGetValue(update.Id, out stored) ? stored : update;
            });
        }

        public ArrayList GetUpdateWithStatus(UpdateStatus status)
        {
            return Use(false, (updates, folders) => new ArrayList(updates.Values.Where(u => u.Status == status).ToList()));
        }

        /// <summary>Drops every saved update (a search starts anew).</summary>
        public void CleanDatabase() => Use(true, (updates, folders) => { updates.Clear(); folders.Clear(); return 0; });

        /// <summary>Saves the update (replacing a saved one of the same id).</summary>
        public void Add(Update update)
        {
            Use(true, (updates, folders) =>
            {
                updates[update.Id] = update;
                folders[update] = update.LocalPath;
                return 0;
            });
        }

        public void ChangeStatus(Update update, UpdateStatus status) => Change(update, u => u.Status = status);

        /// <summary>Sets the install date to now, or clears it.</summary>
        public void ChangeInstallDate(Update update, bool clear) => Change(update, u => u.InstallDate = clear ? 0 : DateTime.Now.Ticks);

        /// <summary>Records the hardware id the update was matched to (its first PnP id), or clears it.</summary>
        public void ChangeHardwareId(Update update, bool clear)
        {
            string hardwareId = clear || update == null ? null : update.HardwareId ?? update.PnpIds?.FirstOrDefault();
            Change(update, u => u.HardwareId = hardwareId);
        }

        /// <summary>Whether a package that forces a restart is installed and waits for that restart.</summary>
        public bool IsRebootTaskpendingForForcePackage()
        {
            return Use(false, (updates, folders) => updates.Values.Any(u => u.Package?.Reboot?.Type == RebootType.Forced &&
                (u.Status == UpdateStatus.INSTALL_PENDING || u.Status == UpdateStatus.INSTALL_AFTER_REBOOT || u.Status == UpdateStatus.DISM_Success_REBOOT_REQUIRED)));
        }

        public void ReloadUpdates(Update[] reload)
        {
            Use(true, (updates, folders) =>
            {
                updates.Clear();
                folders.Clear();
                foreach (var update in (reload ?? new Update[0]).Where(u => u.Id != null))
                {
                    updates[update.Id] = update;
                    folders[update] = update.LocalPath;
                }
                return 0;
            });
        }

        public void DeleteExpiredAndNotSupportedUpdates() => Remove(u => u.Status == UpdateStatus.EXPIRED || u.Status == UpdateStatus.NOT_SUPPORTED);

        public void DeletePauseUpdates() => Remove(u => u.Status == UpdateStatus.INSTALL_PAUSE_CANCEL || u.Status == UpdateStatus.INSTALL_PAUSE_CANCEL_DEFERRED);

        /// <summary>Waits until a change in progress is saved (each change is saved at once; nothing else is held).</summary>
        public void ShutDownDataBase()
        {
            lock (_sync)
            {
                // Taking the lock is the wait: a change in progress holds it until it is saved.
            }
        }

        private void Change(Update update, Action<Update> change)
        {
            if (update == null)
            {
                return;
            }
            change(update);
            Use(true, (updates, folders) =>
            {
                Update stored;
                if (update.Id != null && updates.TryGetValue(update.Id, out stored))
                {
                    change(stored);
                }
                return 0;
            });
        }

        private void Remove(Func<Update, bool> which)
        {
            Use(true, (updates, folders) =>
            {
                foreach (var update in updates.Values.Where(which).ToList())
                {
                    updates.Remove(update.Id);
                    folders.Remove(update);
                }
                return 0;
            });
        }

        private T Use<T>(bool save, Func<Dictionary<string, Update>, Dictionary<Update, string>, T> work)
        {
            lock (_sync)
            {
                var updates = new Dictionary<string, Update>();
                var folders = new Dictionary<Update, string>();
                PluginDataBase.Instance.GetPluginDataBase(ref updates, ref folders);
                T result = work(updates, folders);
                if (save)
                {
                    PluginDataBase.Instance.SavePluginDatabase(updates, folders);
                }
                return result;
            }
        }
    }
}
