using System;
using System.IO;
using System.Management;
using Evritra.VantageService.Utilities;
using Tvsu.Beans;

namespace Tvsu.UpdateHistory
{
    /// <summary>
    /// The engine's log of what happened to each update (applicable, installed, failed, canceled...), one line per
    /// event in the session folder's UpdateHistory.log (an install's outcome also goes to the user's update history,
    /// UpdateHistoryRecorder), and the export of the installed-update history
    /// (UpdateHistoryRecorder) to the WMI class Evritra_SystemUpdateHistory for management tools.
    /// </summary>
    public class UpdateHistoryManager
    {
        public const string WmiClass = "Evritra_SystemUpdateHistory";

        private static readonly object _sync = new object();

        /// <summary>The statuses that are an install's outcome, and the result each is recorded as.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, UpdateStatus> Outcomes = new System.Collections.Generic.Dictionary<string, UpdateStatus>
        {
            { "InstallSuccess", UpdateStatus.INSTALL_SUCCESSFUL },
            { "InstallFailed", UpdateStatus.INSTALL_FAILED },
            { "Canceled", UpdateStatus.CANCELED },
            { "DownloadFailed", UpdateStatus.DOWNLOAD_FAILED },
        };

        public static string LogPath => Path.Combine(Tvsu.Environment.EnvironmentManager.GetAppDataFolder(), "session", "UpdateHistory.log");

        public void SaveUpdateHistory(Update update, string status, string detail = "")
        {
            if (update == null)
            {
                return;
            }
            string line = string.Join("\t", DateTime.Now.ToString("s"), update.Id, update.Title, update.Package?.Version, status, detail);
            lock (_sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                File.AppendAllText(LogPath, line.Replace("\n", " ") + System.Environment.NewLine);
            }
            UpdateStatus outcome;
            // A rollback records its result, then logs "InstallSuccess" for the same install: that line leaves the rollback's entry.
            if (Outcomes.TryGetValue(status, out outcome) && !(UpdateHistoryRecorder.Instance.SelectById(update.Id) is DetailedUpdateHistory recorded
                && recorded.Status == UpdateHistoryRecorder.ParseStatus(UpdateStatus.RollbackSuccess) && recorded.InstallDate == update.InstallDate))
            {
                UpdateHistoryRecorder.Instance.RecordUpdateInstallationResult(update, outcome);
            }
        }

        public void ExportUpdateHistoryToWmi()
        {
            try
            {
                using (var history = new ManagementClass(@"root\Evritra\SystemUpdate", WmiClass, null))
                {
                    foreach (var entry in UpdateHistoryRecorder.Instance.GetUpdateHistory())
                    {
                        var instance = history.CreateInstance();
                        instance["InstanceName"] = entry.Id;
                        instance["PackageName"] = entry.PackageName;
                        instance["Version"] = entry.Version;
                        instance["Status"] = entry.Status;
                        instance["InstallDate"] = new DateTime(entry.InstallDate).ToString("s");
                        instance.Put();
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("ExportUpdateHistoryToWmi: " + ex.Message);
            }
        }
    }
}
