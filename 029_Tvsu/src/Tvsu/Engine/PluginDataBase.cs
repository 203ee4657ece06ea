using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities;
using Tvsu.Beans;

namespace Tvsu.Engine
{
    /// <summary>
    /// The updates the last search found (by package id, each with its download folder) and when the last check
    /// for updates ran. Both are kept in the addin's session folder, so later commands (install by id, history
    /// inserts, status) see the last search across restarts of the addin.
    /// </summary>
    public sealed class PluginDataBase
    {
        private const string UpdatesFile = "AvailableUpdates.xml";
        private const string CheckUpdateFile = "checkUpdateFile.ser";

        private static readonly Lazy<PluginDataBase> _instance = new Lazy<PluginDataBase>(() => new PluginDataBase());

        private readonly object _sync = new object();

        public static PluginDataBase Instance => _instance.Value;

        private static string SessionFolder => Path.Combine(Tvsu.Environment.EnvironmentManager.GetAppDataFolder(), "session");

        /// <summary>Fills the maps with the saved updates: id to update, update to its download folder.</summary>
        public void GetPluginDataBase(ref Dictionary<string, Update> idToUpdate, ref Dictionary<Update, string> updateToFolder)
        {
            idToUpdate = idToUpdate ?? new Dictionary<string, Update>();
            updateToFolder = updateToFolder ?? new Dictionary<Update, string>();
            lock (_sync)
            {
                string path = Path.Combine(SessionFolder, UpdatesFile);
                if (!File.Exists(path))
                {
                    return;
                }
                try
                {
                    foreach (var update in Tvt.Util.Serializer.Deserialize<Update[]>(File.ReadAllText(path)) ?? new Update[0])
                    {
                        idToUpdate[update.Id] = update;
                        updateToFolder[update] = update.LocalPath;
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Info("PluginDataBase: can't read the updates: " + ex.Message);
                }
            }
        }

        public void SavePluginDatabase(Dictionary<string, Update> idToUpdate, Dictionary<Update, string> updateToFolder)
        {
            lock (_sync)
            {
                Directory.CreateDirectory(SessionFolder);
                File.WriteAllText(Path.Combine(SessionFolder, UpdatesFile),
                    Tvt.Util.Serializer.Serialize((idToUpdate ?? new Dictionary<string, Update>()).Values.ToArray()));
            }
        }

        /// <summary>When the last check for updates ran (DateTime.ToBinary; 0 when never).</summary>
        public long GetCheckUpdateHistoys()
        {
            string path = Path.Combine(SessionFolder, CheckUpdateFile);
            long value;
            return File.Exists(path) && long.TryParse(File.ReadAllText(path).Trim(), out value) ? value : 0;
        }

        public void SaveCheckUpdateHistoy()
        {
            Directory.CreateDirectory(SessionFolder);
            File.WriteAllText(Path.Combine(SessionFolder, CheckUpdateFile), DateTime.Now.ToBinary().ToString());
        }

        /// <summary>Records the installed versions of the saved updates' packages (what detection found).</summary>
        public void UpdateVersionTable()
        {
            var idToUpdate = new Dictionary<string, Update>();
            var updateToFolder = new Dictionary<Update, string>();
            GetPluginDataBase(ref idToUpdate, ref updateToFolder);
            foreach (var update in idToUpdate.Values.Where(u => u.Status == UpdateStatus.INSTALL_SUCCESSFUL && u.Package != null))
            {
                update.Package.InstalledVersion = update.Package.Version;
            }
            SavePluginDatabase(idToUpdate, updateToFolder);
        }
    }
}
