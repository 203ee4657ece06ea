using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Evritra.CertificateValidation;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.VantageService.Utilities;
using Tvsu.Beans;
using Tvsu.Environment;
using Tvt.DataTypes;
using Tvt.FileDownloader;
using Tvt.Util;
using Tvt.XmlPackageProcessor;
using static Tvsu.Logic.ProgressThread;

namespace Tvsu.Logic
{
    /// <summary>
    /// The update engine's runs. A search reads the catalogue (catalog.xml: one Package element per package, with
    /// its descriptor file and the descriptor's SHA-256) from the update server (EnvironmentManager.SelectionServer,
    /// a URL or a folder), fetches each descriptor, checks its hash, and keeps the packages whose dependency rules
    /// hold on this machine and whose detect-install rules don't (not installed yet). A download-and-install run
    /// fetches each package's installer files, checks their hashes and signatures, and runs the package's install
    /// command in its download folder; each result goes to the update history.
    /// </summary>
    public sealed class PluginController
    {
        private static readonly Lazy<PluginController> _instance = new Lazy<PluginController>(() => new PluginController());

        private readonly object _sync = new object();
        private Update[] _updates = new Update[0];
        private string _exceptionMessage = string.Empty;
        private volatile bool _cancel;
        private readonly ManualResetEventSlim _notPaused = new ManualResetEventSlim(true);

        public static PluginController Instance => _instance.Value;

        /// <summary>The updates the last search found (and the last run worked on).</summary>
        public Update[] UpdateDetails()
        {
            lock (_sync)
            {
                return _updates;
            }
        }

        public string ExceptionMessage()
        {
            return _exceptionMessage;
        }

        /// <summary>Asks the running search or download to stop.</summary>
        public bool Cancel(string what)
        {
            _cancel = true;
            _notPaused.Set();
            return true;
        }

        public bool PauseDownload()
        {
            _notPaused.Reset();
            return true;
        }

        public bool ResumeDownload()
        {
            _notPaused.Set();
            return true;
        }

        public Task<ResultStatus> SearchUpdates(pluginsearchprogressDelegate progress, Tvt.Util.Enum.ExecuteType executeType, bool isCmdNeedFilter, AutoUpdateRequest autoUpdateRequest)
        {
            return Task.Run(() => Search(progress));
        }

        private ResultStatus Search(pluginsearchprogressDelegate progress)
        {
            _cancel = false;
            _exceptionMessage = string.Empty;
            string server = EnvironmentManager.Instance.SelectionServer;
            string downloadRoot = Path.Combine(EnvironmentManager.GetAppDataFolder(), "download");
            try
            {
                Report(progress, SEARCH_STEP.DownloadCatalog, 0);
                var catalog = XDocument.Parse(ReadText(Combine(server, "catalog.xml")));
                var entries = catalog.Root.Elements("Package").ToList();
                var found = new List<Update>();
                for (int i = 0; i < entries.Count; i++)
                {
                    if (_cancel)
                    {
                        return ResultStatus.CANCELLED;
                    }
                    Report(progress, SEARCH_STEP.DownloadDescriptors, 10 + 80 * i / Math.Max(1, entries.Count));
                    var update = LoadUpdate(server, downloadRoot, entries[i]);
                    if (update != null && IsApplicable(update))
                    {
                        update.Status = UpdateStatus.CANDIDATE;
                        found.Add(update);
                    }
                }
                lock (_sync)
                {
                    _updates = found.ToArray();
                }
                Report(progress, SEARCH_STEP.Finished, 100);
                return found.Count > 0 ? ResultStatus.Successful : ResultStatus.NO_UPDATES;
            }
            catch (Exception ex) when (ex is WebException || ex is IOException)
            {
                _exceptionMessage = ex.Message;
                LogUtil.Logger.Info("PluginController.Search: no catalogue: " + ex.Message);
                return ResultStatus.NO_CONNECTION;
            }
            catch (Exception ex)
            {
                _exceptionMessage = ex.Message;
                LogUtil.Logger.Info("PluginController.Search: " + ex);
                return ResultStatus.UNKNOWN;
            }
        }

        /// <summary>The catalogue entry's descriptor, fetched and hash-checked; null when it fails the check.</summary>
        private static Update LoadUpdate(string server, string downloadRoot, XElement entry)
        {
            string file = (string)entry.Attribute("file");
            string expected = (string)entry.Attribute("sha256") ?? string.Empty;
            string id = (string)entry.Attribute("id") ?? Path.GetFileNameWithoutExtension(file);
            string localFolder = Path.Combine(downloadRoot, id) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(localFolder);
            string localFile = Path.Combine(localFolder, file);
            Fetch(Combine(server, file), localFile);
            string actual = CrcGenerator.GetSHA256Hash(localFile);
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                LogUtil.Logger.Info($"PluginController: descriptor {file} does not match its hash, left out.");
                return null;
            }
            var package = Serializer.Deserialize<Package>(File.ReadAllText(localFile));
            string packageFolder = string.IsNullOrEmpty(package.Path) ? server : Combine(server, package.Path);
            return new Update
            {
                Id = package.Id ?? id,
                Title = (string)entry.Attribute("title") ?? package.Name,
                Summary = (string)entry.Attribute("summary"),
                Category = (string)entry.Attribute("category"),
                Package = package,
                ServerURL = packageFolder,
                RepositoryLocation = server,
                RepositoryType = RepositoryTypes.SUPPORTCENTER,
                LocalPath = localFolder,
                FileName = file,
                XMLSHA256 = actual,
                XMLFileSize = new FileInfo(localFile).Length,
                Source = "SystemUpdate",
            };
        }

        /// <summary>For this machine (its dependency rules hold) and not installed yet (its detect-install rules don't).</summary>
        private static bool IsApplicable(Update update)
        {
            var dependencies = update.Package.Dependencies?.Item as IValidationMethod;
            var installed = update.Package.DetectInstall?.Item as IValidationMethod;
            return (dependencies == null || dependencies.Validate()) && (installed == null || !installed.Validate());
        }

        public Task<ThreadStatus> DownLoadAndInstallUpdates(Update[] installList, Update[] downloadOnlyList, plugindownloadandinstallprogressDelegate progress)
        {
            return Task.Run(() => Run(installList ?? new Update[0], downloadOnlyList ?? new Update[0], progress));
        }

        /// <summary>Asks the confirmation first (with the updates to install); a refusal installs nothing.</summary>
        public async Task<Tuple<ThreadStatus, bool>> DownloadAndInstallUpdatesWithConfirmation(Update[] installList, Update[] downloadOnlyList,
            plugindownloadandinstallprogressDelegate progress, Func<Update[], bool> confirm)
        {
            if (confirm != null && installList != null && installList.Length > 0 && !confirm(installList))
            {
                return Tuple.Create(ThreadStatus.Cancel, false);
            }
            var status = await DownLoadAndInstallUpdates(installList, downloadOnlyList, progress);
            bool hasDock = (installList ?? new Update[0]).Any(u => u.Package?.PackageType?.Type == PackageType.dFirmware);
            return Tuple.Create(status, hasDock);
        }

        private ThreadStatus Run(Update[] installList, Update[] downloadOnlyList, plugindownloadandinstallprogressDelegate progress)
        {
            _cancel = false;
            var all = installList.Concat(downloadOnlyList).ToArray();
            lock (_sync)
            {
                _updates = all;
            }
            var info = new DOWNLOAD_AND_INSTALL_PROGRESS_INFO();
            info.DownloadProgress.TotalNumber = all.Length;
            info.DownloadProgress.TotalSize = all.Sum(u => u.DownloadSize);
            long done = 0;
            foreach (var update in all)
            {
                if (_cancel)
                {
                    return ThreadStatus.Cancel;
                }
                if (!Download(update, info, progress, ref done))
                {
                    update.Status = UpdateStatus.DOWNLOAD_FAILED;
                    Tvsu.UpdateHistory.UpdateHistoryRecorder.Instance.RecordUpdateInstallationResult(update, update.Status);
                }
            }
            info.CurrentActionType = CURRENT_ACTION_TYPE.INSTALL;
            info.InstallProgress.TotalNumber = installList.Length;
            for (int i = 0; i < installList.Length; i++)
            {
                var update = installList[i];
                if (_cancel)
                {
                    return ThreadStatus.Cancel;
                }
                info.InstallProgress.PackageID = update.Id;
                info.InstallProgress.DownloadNumber = i;
                info.InstallProgress.Percentage = 100 * i / installList.Length;
                progress?.Invoke(info);
                if (update.Status != UpdateStatus.DOWNLOAD_FAILED)
                {
                    update.Status = Install(update, out _) ? UpdateStatus.INSTALL_SUCCESSFUL : UpdateStatus.INSTALL_FAILED;
                    update.InstallDate = DateTime.Now.Ticks;
                    Tvsu.UpdateHistory.UpdateHistoryRecorder.Instance.RecordUpdateInstallationResult(update, update.Status);
                }
            }
            info.InstallProgress.DownloadNumber = installList.Length;
            info.InstallProgress.Percentage = 100;
            progress?.Invoke(info);
            return ThreadStatus.FINISHED;
        }

        /// <summary>Fetches the update's installer files into its folder and checks their hashes.</summary>
        private bool Download(Update update, DOWNLOAD_AND_INSTALL_PROGRESS_INFO info, plugindownloadandinstallprogressDelegate progress, ref long done)
        {
            info.CurrentActionType = CURRENT_ACTION_TYPE.DOWNLOAD;
            foreach (FileToDownloadBean file in update.GetInstallerFiles())
            {
                _notPaused.Wait();
                try
                {
                    Fetch(file.ServerPath, file.LocalPath);
                }
                catch (Exception ex) when (ex is WebException || ex is IOException)
                {
                    LogUtil.Logger.Info($"PluginController: download of {file.ServerPath} failed: {ex.Message}");
                    return false;
                }
                if (!EnvironmentUtilities.CheckCrc(file.LocalPath, file.CRC))
                {
                    LogUtil.Logger.Info($"PluginController: {file.LocalPath} does not match its hash.");
                    return false;
                }
                done += file.Size;
                info.DownloadProgress.DownloadSize = done;
                info.DownloadProgress.Percentage = info.DownloadProgress.TotalSize == 0 ? 100 : (int)(100 * done / info.DownloadProgress.TotalSize);
                progress?.Invoke(info);
            }
            return true;
        }

        /// <summary>Runs the package's install command in its folder, once each installer file is signed by a trusted signer.</summary>
        internal static bool Install(Update update, out int exitCode)
        {
            exitCode = -1;
            foreach (FileToDownloadBean file in update.GetInstallerFiles())
            {
                var trust = FileValidator.GetTrustStatus(file.LocalPath);
                if (trust != TrustStatus.Trusted)
                {
                    LogUtil.Logger.Info($"PluginController: {file.LocalPath} is not trusted ({trust}), not installed.");
                    return false;
                }
            }
            string command = update.Package?.Install?.Cmdline?.FirstOrDefault()?.Commad;
            if (string.IsNullOrWhiteSpace(command))
            {
                return false;
            }
            string folder = update.LocalPath;
            command = command.Trim();
            string exe = command, arguments = string.Empty;
            int space = command.IndexOf(' ');
            if (space > 0)
            {
                exe = command.Substring(0, space);
                arguments = command.Substring(space + 1);
            }
            var start = new ProcessStartInfo(Path.Combine(folder, exe), arguments) { WorkingDirectory = folder, UseShellExecute = false, CreateNoWindow = true };
            using (var process = Process.Start(start))
            {
                int timeout;
                int.TryParse(EnvironmentManager.Instance.InstallerTimeout, out timeout);
                if (!process.WaitForExit(Math.Max(1, timeout) * 1000))
                {
                    process.Kill();
                    return false;
                }
                exitCode = process.ExitCode;
                return process.ExitCode == 0;
            }
        }

        private static void Report(pluginsearchprogressDelegate progress, SEARCH_STEP step, int percentage)
        {
            progress?.Invoke(new SEARCH_PROGRESS_INFO { CurrentStep = step, Percentage = percentage });
        }

        internal static string Combine(string root, string name)
        {
            if (Uri.IsWellFormedUriString(root, UriKind.Absolute) && !root.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                return root.TrimEnd('/') + "/" + name;
            }
            return Path.Combine(root.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(root).LocalPath : root, name);
        }

        internal static string ReadText(string location)
        {
            if (File.Exists(location))
            {
                return File.ReadAllText(location);
            }
            using (var client = new WebClient())
            {
                return client.DownloadString(location);
            }
        }

        internal static void Fetch(string location, string localFile)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(localFile));
            if (File.Exists(location))
            {
                File.Copy(location, localFile, true);
                return;
            }
            using (var client = new WebClient())
            {
                client.DownloadFile(location, localFile);
            }
        }
    }
}
