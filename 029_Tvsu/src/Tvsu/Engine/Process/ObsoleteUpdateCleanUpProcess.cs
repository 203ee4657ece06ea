/*
 * Removes stale package data on disk in one of two modes, chosen by the FileCleanType given to the
 * constructor. In RemovePackagesNotInCatalog mode, PreProcess first stores each source's requested
 * updates in DeviceUpdateCacheManager. Start then deletes every folder under session\Repository
 * whose path the cache does not know, so PreProcess must run before Start. In
 * RemoveLegacyInstallers mode, Start deletes the installer files of cached updates that the
 * current request no longer lists for their source. PostProcess passes the request through
 * unchanged as the response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tvsu.Beans;
using Tvsu.Sdk;
using Tvsu.Sdk.Event;

namespace Tvsu.Engine.Process
{
    internal class ObsoleteUpdateCleanUpProcess : AbstractProcess
    {
        private const string PROCESS_NAME = "ObsoleteUpdateCleanUpProcess";
        /// <summary>
        /// 'session' is appended to the app data folder path without adding a separator.
        /// </summary>
        private static readonly string sessionFolder = Tvsu.Environment.EnvironmentManager.GetAppDataFolder() + "session";
        private FileCleanType executeType;
        private string GROUPPROCESSNAME = "HelpCenterGroup";

        public ObsoleteUpdateCleanUpProcess(FileCleanType type)
        {
            executeType = type;
        }

        /// <summary>
        /// Each read returns a new event naming the process; no progress value is set.
        /// </summary>
        public override IEvent progress => new CommonProcessEvent()
        {
            ProcessName = processName,
            GroupProcessName = GROUPPROCESSNAME
        };

        public override string processName => PROCESS_NAME;
        public override string GroupProcessName => GROUPPROCESSNAME;

        /// <summary>
        /// Cleanup cannot be interrupted; cancelling has no effect.
        /// </summary>
        public override void Cancel()
        {
            return;
        }

        public override void PostProcess()
        {
            session.UpdateResponse = session.UpdateRequest;
        }

        public override void PreProcess()
        {
            if (executeType == FileCleanType.RemovePackagesNotInCatalog)
            {
                CachePackagesInCatalog();
            }
        }

        /// <summary>
        /// Groups session.UpdateRequest by Source, one pass per source, and hands each group to the
        /// cache, including empty groups for sources with no requested updates.
        /// </summary>
        private void CachePackagesInCatalog()
        {
            foreach (string source in session.Sources)
            {
                List<Update> updatesBySource = new List<Update>();
                foreach (Update update in session.UpdateRequest)
                {
                    if (update.Source == source)
                    {
                        updatesBySource.Add(update);
                    }
                }
                Client.tvsu_engine.DeviceUpdateCacheManager.Instance.UpdatebyCatalog(source, updatesBySource);
            }
        }

        /// <summary>
        /// A folder is kept only if it matches a cached local path exactly, ignoring case; a path
        /// differing only by a trailing separator does not match. A failed delete is logged and the
        /// next folder is tried. Any other error, such as a missing Repository folder, is swallowed
        /// silently.
        /// </summary>
        private void RemovePackagesNotInCatalog()
        {
            try
            {
                List<string> updateLocalPaths = new List<string>();
                updateLocalPaths = Client.tvsu_engine.DeviceUpdateCacheManager.Instance.GetAllUpdateLocalPaths();
                foreach (string directory in Directory.GetDirectories(sessionFolder + @"\Repository"))
                {
                    bool keepPackage = false;
                    foreach (string localPath in updateLocalPaths)
                    {
                        if (String.Compare(directory, localPath, true) == 0)
                        {
                            keepPackage = true;
                        }
                    }
                    if (!keepPackage)
                    {
                        try
                        {
                            Directory.Delete(directory, true);
                        }
                        catch (Exception e)
                        {
                            Evritra.VantageService.Utilities.LogUtil.Logger.Error("exception when removing pacakge not in catalog, folder " + directory + ", e:" + e.Message);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Compares by Id within each source. A cached update absent from the request has its
        /// installer files deleted one by one, with each failure logged; its folder and other files
        /// are left in place.
        /// </summary>
        private void RemoveNotAvailablePackagesInstaller()
        {
            foreach (string source in session.Sources)
            {
                List<Update> updatesBySource = new List<Update>();
                foreach (Update update in session.UpdateRequest)
                {
                    if (update.Source == source)
                    {
                        updatesBySource.Add(update);
                    }
                }
                List<Update> updatesInCache = Client.tvsu_engine.DeviceUpdateCacheManager.Instance.GetUpdatesByCatalog(source);
                foreach (Update update in updatesInCache)
                {
                    if (!updatesBySource.Any(item => item.Id == update.Id))
                    {
                        //remove installers
                        foreach (Tvt.FileDownloader.FileToDownloadBean fileToDownloadBean in update.GetInstallerFiles())
                        {
                            try
                            {
                                File.Delete(fileToDownloadBean.LocalPath);
                            }
                            catch (Exception e)
                            {
                                Evritra.VantageService.Utilities.LogUtil.Logger.Error("exception when removing pacakge package installer, package " + update.Id + ", file:" + update.LocalPath + fileToDownloadBean.LocalPath + ", e:" + e.Message);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Any other FileCleanType does nothing.
        /// </summary>
        public override void Start()
        {
            if (executeType == FileCleanType.RemovePackagesNotInCatalog)
            {
                RemovePackagesNotInCatalog();
            }
            else if (executeType == FileCleanType.RemoveLegacyInstallers)
            {
                RemoveNotAvailablePackagesInstaller();
            }
            return;
        }
    }
}
