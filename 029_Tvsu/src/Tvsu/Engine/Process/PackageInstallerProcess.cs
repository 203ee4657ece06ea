/*
 * Runs the install phase for a batch of updates taken from the session. PreProcess copies and
 * reorders the requested updates and records them as pending. Start marks updates whose installer
 * files are missing or fail their CRC check, then installs the rest one at a time. PostProcess
 * runs detection again on updates still at PICK_LIST and hands the combined list back as the
 * session response. The phases share state through instance fields, so they must run in that order
 * on one instance, while failures cascade through child and corequisite trees and a progress
 * getter derives a percentage from counters updated along the way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.Threading;
using System.Diagnostics;
using Tvsu.Sdk.Event;
using Tvsu.Beans;
using Tvsu.Environment;
using Tvsu.Coreq;
using Tvsu.GenericPackageInstaller;
using Tvt.Util;
using Tvt.FileDownloader;
using System.IO;
using Tvsu.Util;
using Tvsu.UpdateHistory;
using Tvsu.Gur;
using Tvsu.Egather;
using Tvsu.ETW;
using Evritra.VantageService.Utilities;
using Tvsu.UNC_Authenticator;
using Tvt.UNC_Authenticator;
using GarneVel.SystemUpdateAddin.Hypothesis;

namespace Tvsu.Engine.Process
{
    /// <summary>
    /// Holds the per-run install state. Cancel only sets a flag, so an installer that is already
    /// running finishes before the loop notices the request.
    /// </summary>
    public class PackageInstallerProcess : AbstractProcess
    {
        static readonly string RUN_ONCE = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Run\";
        /// <summary>
        /// Value name removed from the HKLM Run key by CleanRegistry whenever a package fails or is
        /// canceled.
        /// </summary>
        static readonly string CONTINUE_AFTER_REBOOT = @"ContinueAfterReboot";
        static readonly string TVSU = @"Tvsu.exe"" CONTINUEINSTALL SHOWGUI";

        /// <summary>
        /// Fixed share of the progress value, built up in steps of 2: three steps in PreProcess,
        /// one in Start and one in InstallNewUpdates. It therefore reaches 10 when the install loop
        /// begins.
        /// </summary>
        private int progressBeforeInstalling = 0;
        /// <summary>
        /// Set by Cancel and checked only at the top of each loop iteration in InstallNewUpdates,
        /// so the package already running is not interrupted.
        /// </summary>
        private bool CANCELED;
        /// <summary>
        /// Requested updates in install order after PreProcess reorders them. ChangePendingStatus,
        /// SaveStatus and the progress getter also walk this list.
        /// </summary>
        private System.Collections.ArrayList InstallUpdates;
        private System.Collections.ArrayList DeferredUpdates;
        /// <summary>
        /// Counts packages passed in the loop. It includes visible ones, counted just before they
        /// install, and any skipped because their status is already final. Hidden packages that
        /// actually run are not counted.
        /// </summary>
        private int totalInstall = 0;
        /// <summary>
        /// Loop index of the reboot-type package being installed. SaveStatus reads it to choose
        /// which later packages are held until after the reboot.
        /// </summary>
        private int currentInstallIndex = 0;
        private DataBase database;
        private UpateTaskListDataBase updatetasklistdatabase;
        private string currentUpdateName;
        private String groupProcessName = "InstallerGroup";
        private String ProcessName = "PackageInstallerProcess";
        private const bool FILE_DO_NOT_EXIST = false;
        /// <summary>
        /// Installer of the package in progress, polled by the progress getter. The finally block
        /// of each iteration sets it back to null.
        /// </summary>
        private GenericPackageInstaller currentInstaller;
        /// <summary>
        /// Snapshot of the requested updates in their original order, taken before reordering.
        /// PostProcess walks it and returns it in that order.
        /// </summary>
        private Update[] tempUpds;

        public PackageInstallerProcess()
        {
        }

        public override IEvent progress
        {
            get
            {
                InstallProcessEvent progress_event = new InstallProcessEvent();
                progress_event.CurrentDescriptionInstalling = this.currentUpdateName;
                progress_event.CurrentUpdateInstalled = this.totalInstall;
                progress_event.TotalUpdatesToInstall = CountUpdateToShow(this.InstallUpdates);
                progress_event.ProcessName = ProcessName;
                progress_event.GroupProcessName = groupProcessName;
                // When no installer is running, the current package contributes nothing.
                int currentProgress = this.currentInstaller == null ? 0 : this.currentInstaller.Progress;
                if (this.InstallUpdates != null && this.InstallUpdates.Count > 0)
                {
                    // Finished packages share 80 points, and the running one adds its raw
                    // percentage divided by the count. Example with 4 updates, the second at 60
                    // percent and the offset at 10: auxCurrent is 60/4 = 15 and auxTotal is
                    // (2-1)*80/4 = 20, so Progress is 45.
                    int auxCurrent = currentProgress / this.InstallUpdates.Count;
                    int auxTotal = (this.totalInstall == 0) ? 0 : (int)(((double)(this.totalInstall - 1) * 80) / this.InstallUpdates.Count);
                    progress_event.Progress = auxTotal + auxCurrent + this.progressBeforeInstalling;
                }
                else
                {
                    // Before PreProcess builds the list, or when the list is empty, only the fixed
                    // offset is reported.
                    progress_event.Progress = this.progressBeforeInstalling;
                }
                Console.WriteLine("+++++++++++++++++++++Progress: " + progress_event.Progress);
                return progress_event;
            }
        }

        public override string GroupProcessName
        {
            get
            {
                return groupProcessName;
            }
        }

        public override string processName
        {
            get
            {
                return ProcessName;
            }
        }

        /// <summary>
        /// Builds the ordered install list from the session and records every update as pending.
        /// The two database handles are fetched here, and later phases depend on them.
        /// </summary>
        public override void PreProcess()
        {
            Tvsu.Util.KeyProcessLogger.Instance.SetCurrentUpdateSubPhase(UpdateSubPhase.CallingInstaller);
            // The lifted comparison is false when UpdateRequest is null, so a null request still
            // enters this block and reaches the "No updates to install" branch. An empty request
            // skips the whole block and leaves both database fields null.
            if (!(this.session.UpdateRequest?.Count <= 0))
            {
                UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.installing);

                this.database = DataBase.Instance;
                this.updatetasklistdatabase = UpateTaskListDataBase.Instance;

                this.progressBeforeInstalling += 2;

                if (this.session.UpdateRequest != null)
                {
                    this.InstallUpdates = new System.Collections.ArrayList(this.session.UpdateRequest);
                    // Keeps the requested order for PostProcess before the list is reordered
                    // below.
                    tempUpds = this.InstallUpdates.ToArray(typeof(Update)) as Update[];
                    OrderOfInstallProcessor orderOfInstall = new OrderOfInstallProcessor();
                    // OrderOfInstallProcessor decides the base order. OrderPackage then only moves
                    // an EC-severity package relative to a forced or shutdown reboot package.
                    Update[] proc = orderOfInstall.ProcessUpdates(this.InstallUpdates.ToArray(typeof(Update)) as Update[]);
                    OrderPackage(ref proc);

                    this.InstallUpdates = new System.Collections.ArrayList(proc);
                    UpdateHistoryManager updHist = new UpdateHistoryManager();
                    foreach (Update upd in this.InstallUpdates)
                    {
                        // Every update starts its history entry as NotInstalled, and later steps
                        // record the real outcome.
                        updHist.SaveUpdateHistory(upd, "NotInstalled", "");
                    }
                    LogUtil.Logger.Info("Update status in tempUpds as below:");
                    foreach (Update upd in tempUpds)
                    {
                        LogUtil.Logger.Error("status of " + upd.Id + " is " + upd.Status);
                    }
                    LogUtil.Logger.Info("Update status in InstallUpdates as below:");
                    foreach (Update upd in InstallUpdates)
                    {
                        LogUtil.Logger.Info("status of " + upd.Id + " is " + upd.Status);
                    }

                }
                else
                {
                    LogUtil.Logger.Info("No updates to install");
                }


                this.progressBeforeInstalling += 2;

                if (this.session.DeferredUpdates != null)
                {
                    // Deferred updates are kept apart, so Start can mark them DEFERRED and
                    // PostProcess can append them to the response.
                    this.DeferredUpdates = new System.Collections.ArrayList(this.session.DeferredUpdates);
                }
                else
                {
                    LogUtil.Logger.Info("No updates to defer");
                }

                // Runs after InstallUpdates and both database fields are set, because
                // ChangePendingStatus does nothing without them.
                this.ChangePendingStatus();

                this.progressBeforeInstalling += 2;
            }
        }

        /// <summary>
        /// Final pass over the original-order snapshot. Updates still at PICK_LIST are checked with
        /// a fresh detection, then the snapshot plus the deferred updates becomes the session
        /// response.
        /// </summary>
        public override void PostProcess()
        {
            System.Collections.ArrayList result = new System.Collections.ArrayList();

            if (tempUpds != null && tempUpds.Length > 0)
            {
                foreach (Update update in tempUpds)
                {
                    LogUtil.Logger.Info("status of " + update.Id + " is " + update.Status);
                    UpdateHistoryManager updHist = new UpdateHistoryManager();
                    // Only PICK_LIST entries are evaluated again. Updates whose status the install
                    // loop already changed pass through as they are.
                    if (update.Status == Beans.UpdateStatus.PICK_LIST)
                    {
                        GUR2 gur = GUR2.CreateGur(update);
                        string hardwareId = string.Empty;
                        // Detection fills hardwareId, which is stored only for driver packages.
                        bool isDetected = gur.EvaluateDetectInstall(ref hardwareId, false, true);
                        if (isDetected)
                        {
                            update.Status = Beans.UpdateStatus.INSTALL_SUCCESSFUL;
                            update.InstallDate = DateTime.Now.Ticks;
                            if (update.Package?.PackageType?.Type == Tvt.XmlPackageProcessor.PackageType.DRIVER)
                            {
                                update.HardwareId = hardwareId;
                                database.ChangeHardwareId(update, false);
                            }
                            database.ChangeStatus(update, UpdateStatus.INSTALL_SUCCESSFUL);
                            database.ChangeInstallDate(update, false);
                            updHist.SaveUpdateHistory(update, "InstallSuccess", "");

                            ArrayList arrList1 = new ArrayList();
                            // Collects the files to keep before CleanFolder removes everything
                            // else from the package's repository folder.
                            FillArrayList(arrList1, update);
                            // For a critical package, its entry is also removed from
                            // criticalupdates.xml.
                            if (update.Package.Severity.Type == Tvt.XmlPackageProcessor.SeverityType.CRITICAL)
                            {
                                UpdateXML(update.Title);
                            }

                            LogUtil.Logger.Info(string.Format("upd {0} was installed successfully", update.Title));
                            CleanFolder(update.LocalPath, arrList1);

                            // Metric data for updates confirmed here is cached with a zero
                            // duration and a zero return code.
                            updatetasklistdatabase.CacheMetricData(update.Package.Id, "0", "0", "false", "");
                            updatetasklistdatabase.ChangeUpdateTaskStatus(update.Package.Id, UpdateTaskStatus.installed);
                        }
                        else
                        {
                            updatetasklistdatabase.ChangeUpdateTaskStatus(update.Package.Id, UpdateTaskStatus.installfailed);
                            update.Status = Beans.UpdateStatus.INSTALL_FAILED;
                            updHist.SaveUpdateHistory(update, "InstallFailed", "");
                            // A failed detection cascades the failure to dependent packages
                            // through UpdateChildPackages.
                            this.UpdateChildPackages(update);
                        }
                    }
                }
                // The snapshot keeps the requested order, so the response lists updates as they
                // were requested, followed by deferred ones.
                result.AddRange(tempUpds);
            }
            if (DeferredUpdates != null)
                result.AddRange(DeferredUpdates);

            // Export update history to WMI for LE
            if (EnvironmentUtilities.IsVantageLEInstalled())
            {
                UpdateHistoryManager updHist = new UpdateHistoryManager();
                updHist.ExportUpdateHistoryToWmi();
            }

            this.session.UpdateResponse = result;
        }

        /// <summary>
        /// The order of steps matters. Download checks run first, so failed packages carry
        /// DOWNLOAD_FAILED before deferral and installation skip them.
        /// </summary>
        public override void Start()
        {
            this.progressBeforeInstalling += 2;

            // Both lists may be null when PreProcess found nothing to do;
            // ChangeDownloadFailedUpdates ignores a null list.
            ChangeDownloadFailedUpdates(InstallUpdates);
            ChangeDownloadFailedUpdates(DeferredUpdates);
            // ChangeDeferredStatus iterates DeferredUpdates without its own null check, hence the
            // guard here.
            if (DeferredUpdates != null)
                ChangeDeferredStatus();

            if (InstallUpdates != null)
            {
                InstallNewUpdates();
            }
        }

        /// <summary>
        /// Moves the first EC-severity package so it runs last, or just before the first reboot
        /// package when one follows it. The array is replaced only at the end. Any exception
        /// therefore leaves the order unchanged, including the negative copy length raised when the
        /// reboot package comes before the EC package.
        /// </summary>
        private void OrderPackage(ref Update[] upds)
        {
            try
            {
                // Reorder Package to run EC package at last
                int EC_Index = 0;
                // Zero doubles as "not found" for the reboot index, so a reboot package at index 0
                // is handled the same as no reboot package.
                int Reboot_Index = 0;
                bool Find_EC = false;
                // to darw UI easier,update array sequence
                Update[] pkgs = new Update[upds.Length];

                // If EC is failed to run, do not recover the sequence, but continue to run other package
                for (int i = upds.Length - 1; i >= 0; i--)
                {
                    // Scanning backwards leaves both indexes at the lowest matching position: the
                    // first EC package and the first forced or shutdown reboot package.
                    if (upds[i].Package.Severity.Type == Tvt.XmlPackageProcessor.SeverityType.EC)
                    {
                        EC_Index = i;
                        Find_EC = true;
                    }

                    if (upds[i].Package.Reboot.Type == Tvt.XmlPackageProcessor.RebootType.NEXTSESSIONFORCED
                        || upds[i].Package.Reboot.Type == Tvt.XmlPackageProcessor.RebootType.NEXTSESSIONSHUTDOWN)
                    {
                        Reboot_Index = i;
                    }
                }

                // No move is needed when the reboot package already directly follows the EC
                // package, when EC is already last, or when there is no EC package.
                if (Reboot_Index == EC_Index + 1 || EC_Index == upds.Length - 1 || Find_EC == false)
                {
                    return;
                }

                // exchange package
                if (EC_Index.Equals(0) == true)
                {
                    // move Reboot package to first
                    if (Reboot_Index.Equals(0))
                    {
                        // EC at index 0 with no later reboot package: everything shifts left one
                        // slot and EC goes last. For example, [EC, A, B] becomes [A, B, EC].
                        System.Array.Copy(upds, 1, pkgs, 0, upds.Length - 1);
                        pkgs[upds.Length - 1] = upds[0];
                    }
                    else
                    {
                        // move Reboot package to first
                        System.Array.Copy(upds, 1, pkgs, 0, Reboot_Index - 1);
                        // EC at index 0 with a reboot package at R: items 1..R-1 shift left, the
                        // tail from R stays in place, and EC fills slot R-1. For example, [EC, A,
                        // B, R, C] becomes [A, B, EC, R, C].
                        System.Array.Copy(upds, Reboot_Index, pkgs, Reboot_Index, upds.Length - Reboot_Index);

                        pkgs[Reboot_Index - 1] = upds[0];
                    }

                }
                else if (Reboot_Index.Equals(0) == true)
                {
                    // move EC package to last
                    System.Array.Copy(upds, 0, pkgs, 0, EC_Index);
                    // EC after the start with no reboot package: items after EC shift left and EC
                    // goes last. For example, [A, EC, B, C] becomes [A, B, C, EC].
                    System.Array.Copy(upds, EC_Index + 1, pkgs, EC_Index, upds.Length - EC_Index - 1);

                    // set EC to last
                    pkgs[upds.Length - 1] = upds[EC_Index];
                }
                else
                {
                    // move EC package to last
                    System.Array.Copy(upds, 0, pkgs, 0, EC_Index);
                    // EC before a later reboot package at R: the items between them shift left and
                    // EC lands at R-1. For example, [A, EC, B, R, C] becomes [A, B, EC, R, C].
                    System.Array.Copy(upds, EC_Index + 1, pkgs, EC_Index, Reboot_Index - EC_Index - 1);
                    System.Array.Copy(upds, Reboot_Index, pkgs, Reboot_Index, upds.Length - Reboot_Index);

                    // set EC to last
                    pkgs[Reboot_Index - 1] = upds[EC_Index];
                }

                // The caller's array is replaced only after every copy has succeeded.
                upds = pkgs;
            }
            catch { }
        }

        /// <summary>
        /// Checks each installer file of non-preload updates and marks the update DOWNLOAD_FAILED
        /// at the first file that is missing or fails its CRC. The status set here makes the
        /// install loop skip the update and makes ChangeDeferredStatus leave it alone.
        /// </summary>
        private void ChangeDownloadFailedUpdates(ArrayList list)
        {
            if (list != null)
            {
                foreach (Update updItem in list)
                {
                    // Preload packages run from their server location in InstallNewUpdates, so
                    // their local installer files are not checked.
                    if (updItem.RepositoryType != RepositoryTypes.PRELOAD)
                    {
                        foreach (FileToDownloadBean file in updItem.GetInstallerFiles())
                        {
                            bool isDownloadFailed = false;
                            string downloaderr = "";
                            if (File.Exists(file.LocalPath))
                            {
                                if (!StringUtil.CheckFileCRC(file.LocalPath, file.CRC))
                                {
                                    SendMetricsExeCrcFailed(file, updItem);
                                    downloaderr = "InsatllerFileCrcNotMatch";
                                    isDownloadFailed = true;
                                }
                            }
                            else if (EnvironmentUtilities.IsCrcFailedFile(file.LocalPath))
                            { 
                                // A file that is absent but recorded as a CRC failure is reported
                                // as a CRC mismatch rather than as missing.
                                SendMetricsExeCrcFailed(file, updItem);
                                downloaderr = "InsatllerFileCrcNotMatch"; 
                                isDownloadFailed = true;
                            }
                            else
                            {
                                // Any other absent file counts as not downloaded.
                                downloaderr = "InstallerFileNotExist";
                                isDownloadFailed = true;
                            }

                            if (isDownloadFailed)
                            {
                                updItem.Status = Beans.UpdateStatus.DOWNLOAD_FAILED;
                                updItem.InstallDate = DateTime.Now.Ticks;
                                database.ChangeStatus(updItem, UpdateStatus.DOWNLOAD_FAILED);
                                database.ChangeInstallDate(updItem, false);
                                UpdateHistoryManager updHist = new UpdateHistoryManager();
                                updHist.SaveUpdateHistory(updItem, "DownloadFailed", downloaderr);
                                // Only a missing file maps to the separate downloadfailed task
                                // status, and only when the environment supports it. CRC problems,
                                // and environments without that support, report installfailed.
                                if (downloaderr.Equals("InstallerFileNotExist") && EnvironmentManager.Instance.IsDownloadFailedStatusSupported)
                                {
                                    updatetasklistdatabase.ChangeUpdateTaskStatus(updItem.Package.Id, UpdateTaskStatus.downloadfailed);
                                }
                                else
                                { 
                                    updatetasklistdatabase.ChangeUpdateTaskStatus(updItem.Package.Id, UpdateTaskStatus.installfailed);
                                }
                                LogUtil.Logger.Info(string.Format("The update {0} download failed, the file {1} does not exist or the file's CRC is incorrect..", updItem.Title, updItem.LocalPath));
                                // Dependents of the failed update are failed too.
                                UpdateChildPackages(updItem);
                                // One bad file is enough, so the remaining files of this update
                                // are not checked.
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports a CRC mismatch, sending the expected value from the download bean together with
        /// the value recomputed for the local file.
        /// </summary>
        private void SendMetricsExeCrcFailed(FileToDownloadBean bean,Update update)
        {
            string computedCRC = EnvironmentUtilities.GetFailedComputedCrc(bean.LocalPath);
            string leadingtext = "Compared EXE CRC " + bean.CRC + " with " + computedCRC + " and they do not match.";
            MetricCollectionSub.NotValidatedCRC("Success", "EXE CRC's do not match", bean.CRC, computedCRC, update.Title, leadingtext, Tvsu.Util.MetricEventFactory.Constants.TaskName.InstallUpdate.ToString());
        }

        public override void Cancel()
        {
            this.CANCELED = true;
        }

        /// <summary>
        /// Marks every package after currentInstallIndex as INSTALL_AFTER_REBOOT in the database.
        /// With five updates and currentInstallIndex 1, entries 2, 3 and 4 change.
        /// InstallNewUpdates calls it before a forced or shutdown reboot package that is not last
        /// runs.
        /// </summary>
        private void SaveStatus()
        {
            LogUtil.Logger.Info("Saving status of the updates for the reboot");
            DataBase db = DataBase.Instance;
            // Only updates after the package currently being installed get INSTALL_AFTER_REBOOT.
            for (int i = currentInstallIndex + 1; i < InstallUpdates.Count; i++)
            {
                Update upd = (Update)InstallUpdates[i];
                database.ChangeStatus(upd, UpdateStatus.INSTALL_AFTER_REBOOT);
            }
        }

        /// <summary>
        /// Prepares the continuation after a reboot. It moves the working directory to the install
        /// folder and, when Tools.IsWin8 is true, copies ShowDesktop.scf into the all-users Startup
        /// folder if it is not there yet. Copy errors are ignored.
        /// </summary>
        private void WriteInRegistry()
        {
            System.Environment.CurrentDirectory = EnvironmentManager.InstallDirectory;
            LogUtil.Logger.Info("Writing in the registry the key necessary for start ContinueAfterReboot module");

            if (Util.Tools.IsWin8())
            {
                string fileOriginSCF = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Windows\Start Menu\Programs\Startup\ShowDesktop.scf");
                if (!File.Exists(fileOriginSCF))
                {
                    try
                    {
                        DiskUtilities.CopyFile(EnvironmentManager.InstallDirectory + @"\ShowDesktop.scf", fileOriginSCF, false);
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Undoes the continuation setup: it removes the ContinueAfterReboot value from the HKLM
        /// Run key and deletes the Startup copy of ShowDesktop.scf, ignoring delete errors. Every
        /// failure and cancel path calls it, so no continuation entry stays behind for a package
        /// that did not install.
        /// </summary>
        private void CleanRegistry()
        {
            string fileOriginSCF = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Windows\Start Menu\Programs\Startup\ShowDesktop.scf");
            System.Environment.CurrentDirectory = EnvironmentManager.InstallDirectory;
            LogUtil.Logger.Info("Cleaning the registry");

            RegistryUtilities.DeleteRegName(RegistryUtilities.REGUTIL_KEYS.REGUTIL_KEY_HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run\", CONTINUE_AFTER_REBOOT, false);

            if (File.Exists(fileOriginSCF))
            {
                try
                {
                    DiskUtilities.DeleteFileLongPath(fileOriginSCF);
                }
                catch (Exception e)
                {

                }
            }
        }

        /// <summary>
        /// Change the updates for pending-install
        /// </summary>
        public void ChangePendingStatus()
        {
            // Does nothing until PreProcess has set the list and both databases. It runs again
            // after every cascade, so it must tolerate updates already handled: final statuses are
            // skipped and failed ones are written again.
            if (InstallUpdates != null && database != null && updatetasklistdatabase != null)
            {
                foreach (Update upd in InstallUpdates)
                {
                    // A failed update is recorded and its tree is failed. The walk follows coreqs
                    // when the update has a coreq array and its children otherwise.
                    if (upd.Status == Beans.UpdateStatus.INSTALL_FAILED)
                    {
                        database.ChangeStatus(upd, UpdateStatus.INSTALL_FAILED);
                        upd.InstallDate = DateTime.Now.Ticks;
                        database.ChangeInstallDate(upd, false);
                        UpdateHistoryManager updHist = new UpdateHistoryManager();
                        updHist.SaveUpdateHistory(upd, "InstallFailed", "");
                        updatetasklistdatabase.ChangeUpdateTaskStatus(upd.Package.Id, UpdateTaskStatus.installfailed);
                        this.CancelUpdateTree(upd, upd.Detector.CoreqUpdates != null);
                    }
                    else
                    {
                        // Every update still undecided becomes INSTALL_PENDING in the database and
                        // pendinginstall in the task list.
                        if (upd.Status != Beans.UpdateStatus.DECLINED &&
                            upd.Status != Beans.UpdateStatus.DEFERRED &&
                            upd.Status != Beans.UpdateStatus.CANCELED &&
                            upd.Status != Beans.UpdateStatus.INSTALL_SUCCESSFUL)
                        {
                            database.ChangeStatus(upd, UpdateStatus.INSTALL_PENDING);
                            updatetasklistdatabase.ChangeUpdateTaskStatus(upd.Package.Id, UpdateTaskStatus.pendinginstall);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks each deferred update DEFERRED, both in the database and in memory, with the
        /// current time. This is skipped when its download failed or when a corequisite anywhere
        /// below it failed or was canceled.
        /// </summary>
        private void ChangeDeferredStatus()
        {
            foreach (Update upd in DeferredUpdates)
            {
                if (upd != null)
                {
                    if (upd.Status != Beans.UpdateStatus.DOWNLOAD_FAILED)
                    {
                        // An update without a detector has no corequisites to check.
                        if (null == upd.Detector || !CoreqInstallFailed(upd.Detector.CoreqUpdates))
                        {
                            database.ChangeStatus(upd, UpdateStatus.DEFERRED);
                            upd.DeferredDate = DateTime.Now.Ticks;
                            upd.Status = Beans.UpdateStatus.DEFERRED;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search over a corequisite array and each entry's own corequisites. It
        /// returns true at the first entry whose status is DOWNLOAD_FAILED, INSTALL_FAILED or
        /// CANCELED, and a null or empty array gives false. For example, calling it on [B], where
        /// B's coreq C is CANCELED, returns true.
        /// </summary>
        private bool CoreqInstallFailed(Update[] up)
        {
            bool isCanceled = false;
            if (up != null)
            {
                foreach (Update upd in up)
                {
                    if (upd.Status == Beans.UpdateStatus.DOWNLOAD_FAILED || upd.Status == Beans.UpdateStatus.INSTALL_FAILED || upd.Status == Beans.UpdateStatus.CANCELED)
                    {
                        return true;
                    }
                    else if(upd.Detector.CoreqUpdates != null)
                    {
                        isCanceled = CoreqInstallFailed(upd.Detector.CoreqUpdates);
                        if (isCanceled)
                        {
                            return true;
                        }
                    }
                }
            }
            // Reached only when nothing below failed, so the value is false here.
            return isCanceled;
        }

        /// <summary>
        /// If system resume from sleep and user chose suspend install , then ensure sleep 2 mins.
        /// </summary>
        private void CheckToDelayFromResume()
        {
            try
            {
                // Both flags must be set: the system has resumed from sleep and the
                // suspend-while-installing option is on.
                if (EnvironmentManager.Instance.IsSystemResume && EnvironmentManager.Instance.IsSuspendWhenInstall)
                {
                    LogUtil.Logger.Info("CheckToDelayFromResume: to sleep");
                    TimeSpan elapsedTimeSpan = DateTime.Now.Subtract(EnvironmentManager.Instance.ResumeDateTime);
                    LogUtil.Logger.Info("CheckToDelayFromResume:elapsedTimeSpan.TotalSeconds:" + elapsedTimeSpan.TotalSeconds.ToString());
                    if (elapsedTimeSpan.TotalSeconds < 2 * 60)
                    {
                        // Sleeps only for what remains of the 120 seconds. The cast truncates
                        // before the multiplication, so after 45.7 seconds the wait is (int)74.3 =
                        // 74 seconds, or 74000 ms.
                        System.Threading.Thread.Sleep((int)(120 - elapsedTimeSpan.TotalSeconds) * 1000);
                    }
                    LogUtil.Logger.Info("CheckToDelayFromResume: end sleep");

                    // Clearing both flags makes the delay happen once per resume, even though the
                    // loop calls this before and after every package.
                    EnvironmentManager.Instance.IsSystemResume = false;
                    EnvironmentManager.Instance.IsSuspendWhenInstall = false;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception in CheckToDelayFromResume:" + e.Message.ToString());
            }
        }

        /// <summary>
        /// Installs InstallUpdates in order, one package per iteration. Each package is skipped if
        /// its status is final, stopped if Cancel was requested, or else prepared for a reboot
        /// continuation and run, with a time limit when allowed. The outcome is then classified as
        /// canceled, pending detection or reboot, detected success, or failure. A forced or
        /// shutdown reboot package can end the loop early, leaving later packages for after the
        /// reboot.
        /// </summary>
        private void InstallNewUpdates()
        {
            bool isErrorCheckOut = false;
            totalInstall = 0;
            progressBeforeInstalling += 2;
            UpdateHistoryManager updHist = new UpdateHistoryManager();

            LogUtil.Logger.Info("SetEnvironmentVariableTMP start...");
            Utilities.SetEnvironmentVariableTMP(true);
            LogUtil.Logger.Info("SetEnvironmentVariableTMP end...");

            // Try to parse the clarified max allow installer timeout period
            int threshold;
            // The setting is read as minutes, and a value that does not parse falls back to 60.
            if (!int.TryParse(EnvironmentManager.Instance.InstallerTimeout, out threshold))
            {
                threshold = 60;
                LogUtil.Logger.Error($"Failed to parse the installer timeout threshold from Environment Instance, set it to the default value");
            }
            LogUtil.Logger.Info($"Installer timeout threshold: {threshold} minutes");

            for (int i = 0; i < InstallUpdates.Count; i++)
            {
                // Each package may first wait out the delay that follows a resume.
                CheckToDelayFromResume();
                Update upd = (Update)InstallUpdates[i];
                Tvsu.Util.KeyProcessLogger.Instance.SetCurrentInstallingPackageInfo(upd.Id, upd.Source, upd.Package.Reboot.Type, upd.Package.Version, upd.Title);
                if (upd != null)
                {
                    // Reloads the detector, whose coreq and child arrays the cascade calls below
                    // read.
                    upd.LoadUpdateDetector(true);
                    // Updates already failed, canceled or installed are not run again. A fresh
                    // installer set to 100 makes progress treat the slot as done, and failures
                    // still cascade to dependents.
                    if (upd.Status == Beans.UpdateStatus.DOWNLOAD_FAILED || upd.Status == Beans.UpdateStatus.INSTALL_FAILED ||
                        upd.Status == Beans.UpdateStatus.CANCELED || upd.Status == Beans.UpdateStatus.INSTALL_SUCCESSFUL)
                    {
                        currentInstaller = GenericPackageInstallerFactory.GetInstaller(upd);
                        currentInstaller.Progress = 100;
                        totalInstall++;
                        this.UpdateChildPackages(upd);
                        continue;
                    }
                }

                // Cancel is noticed here, between packages. This update and every remaining one
                // become INSTALL_FAILED in the database, canceled in the task list and
                // NotInstalled in history, and then the method returns.
                if (CANCELED)
                {
                    LogUtil.Logger.Info("Canceling the intallation process ...");
                    for (; i < InstallUpdates.Count; i++)
                    {
                        Update upd1 = InstallUpdates[i] as Update;
                        Tvsu.Util.KeyProcessLogger.Instance.SetCurrentInstallingPackageInfo(upd.Id, upd.Source, upd.Package.Reboot.Type, upd.Package.Version, upd.Title);
                        if (upd1 != null)
                        {
                            upd1.InstallDate = DateTime.Now.Ticks;
                            database.ChangeStatus(upd1, UpdateStatus.INSTALL_FAILED);
                            database.ChangeInstallDate(upd1, false);
                            updatetasklistdatabase.CacheMetricData(upd1.Package.Id, "0", "0", "false", "");
                            updatetasklistdatabase.ChangeUpdateTaskStatus(upd1.Package.Id, UpdateTaskStatus.canceled);
                            updHist.SaveUpdateHistory(upd1, "NotInstalled", "");
                        }
                    }

                    EgatherManager.InvalidateEgather();

                    return;
                }

                Update upd2 = (Update)InstallUpdates[i];
                Tvsu.Util.KeyProcessLogger.Instance.SetCurrentInstallingPackageInfo(upd.Id, upd.Source, upd.Package.Reboot.Type, upd.Package.Version, upd.Title);
                // Hidden packages run but are neither counted nor named in progress.
                if (!upd2.Package.Hide)
                {
                    totalInstall++;
                    this.currentUpdateName = upd2.Id;
                }
                else
                {
                    this.currentUpdateName = "";
                }

                upd2.InstallDate = DateTime.Now.Ticks;

                GenericPackageInstaller installer = GenericPackageInstallerFactory.GetInstaller(upd2);
                currentInstaller = installer;

                bool IsReboot = false;
                if (upd2.Package.Reboot != null)
                {
                    // A forced or shutdown reboot package that is not last marks the later
                    // packages INSTALL_AFTER_REBOOT and prepares the continuation before its
                    // installer runs.
                    if (upd2.Package.Reboot.Type == Tvt.XmlPackageProcessor.RebootType.NEXTSESSIONFORCED ||
                        upd2.Package.Reboot.Type == Tvt.XmlPackageProcessor.RebootType.NEXTSESSIONSHUTDOWN)
                    {
                        IsReboot = true;
                        if (i + 1 < InstallUpdates.Count)
                        {
                            LogUtil.Logger.Info(string.Format("The package has reboot type forced or shutdown"));
                            this.currentInstallIndex = i;
                            this.SaveStatus();
                            this.WriteInRegistry();
                        }
                    }
                }
               
                // Saved so the finally block can restore it, because the installer runs with its
                // package location as the working directory.
                string preinstallCurrentDir = System.Environment.CurrentDirectory;
                try
                {
                    // Preload packages run from their server location; others run from the
                    // downloaded local folder.
                    if(upd2.RepositoryType == RepositoryTypes.PRELOAD)
                    {
                        System.Environment.CurrentDirectory = upd2.ServerURL;
                    }
                    else
                    {
                        System.Environment.CurrentDirectory = upd2.LocalPath;
                    }

                    // A failed corequisite fails this update without running it. The continue
                    // still passes through the finally block.
                    if((upd2.Detector.CoreqUpdates != null)&&(CoreqInstallFailed(upd2.Detector.CoreqUpdates)))
                    {
                        this.CleanRegistry();
                        database.ChangeStatus(upd2, UpdateStatus.INSTALL_FAILED);
                        database.ChangeInstallDate(upd2, false);
                        updatetasklistdatabase.ChangeUpdateTaskStatus(upd2.Package.Id, UpdateTaskStatus.installfailed);
                        updHist.SaveUpdateHistory(upd2, "InstallFailed", "");
                        LogUtil.Logger.Info(string.Format("Because coreq update installation failed, Update {0} installation failed", upd2.Title));
                        continue;
                    }

                    // Assume that no reboot needed when install udpate
                    Tvsu.Util.ExitWindows.BNeedReboot = false;

                    // Files to keep when CleanFolder tidies the package folder after a success.
                    ArrayList arrList = new ArrayList();
                    FillArrayList(arrList, upd2);

                    bool isCancelByRc = false;

                    database.ChangeInstallDate(upd2, false);
                    updatetasklistdatabase.ChangeUpdateTaskStatus(upd2.Package.Id, UpdateTaskStatus.installing);
                    int iRetReference = 0;

                    //Install The Update
                    EnvironmentManager.Instance.IsInstallerExecuted = false;
                    // The shared environment fields are cleared before each run, so results from
                    // the previous package are not read for this one. The installer name is set
                    // only when an install command exists.
                    EnvironmentManager.Instance.InstallerName = string.Empty;
                    EnvironmentManager.Instance.InstallResultDesc = string.Empty;
                    if (null != upd2.GetInstallCommands && !string.IsNullOrEmpty(upd2.GetInstallCommands.InstallCommand))
                    {
                        EnvironmentManager.Instance.InstallerName = upd2.GetInstallCommands.InstallCommand;
                    }
                    var installTimeNow = DateTime.Now;
                    LogUtil.Logger.Info($"Package {currentUpdateName} - InstallTime: {installTimeNow}");
                    // The start time is stored both in the XML task list and in the registry.
                    UpateTaskListDataBase.Instance.SetInstallTimeInXml(installTimeNow);
                    UpateTaskListDataBase.Instance.SetInstallTimeInRegistry(installTimeNow);
                    Stopwatch installationTimer = new Stopwatch();
                    installationTimer.Start();
                    bool installedResult = false;

                    bool isInstallTimeout = false;
                    // Only eligible packages run on a worker task with a limit of threshold
                    // minutes.
                    if (ShouldUseInstallerTimeout(upd2))
                    {
                        try
                        {
                            LogUtil.Logger.Info("Installation process of update " + upd2.Title + " will be monitored for timeout with threshold");
                            // The lambda closes over iRetReference, so the return code written by
                            // the installer is visible here once the task finishes.
                            var InstallTask = System.Threading.Tasks.Task.Run(() => installer.InstallUpdate(ref iRetReference));
                            // Wait returning false means the limit passed. The task is not stopped
                            // and keeps running, installedResult stays false, and iRetReference
                            // keeps whatever it held.
                            isInstallTimeout = !InstallTask.Wait(TimeSpan.FromMinutes(threshold));
                            if (!isInstallTimeout)
                            {
                                installedResult = InstallTask.Result;
                            }
                            else
                            { 
                                LogUtil.Logger.Info($"Installation process of update {upd2.Title} exceeded the time limit");
                            }
                        }
                        catch (Exception e)
                        {
                            // An exception from the installer task arrives here wrapped by Wait.
                            // It is treated as a plain failure, not as a timeout.
                            isInstallTimeout = false;
                            LogUtil.Logger.Error($"Exception in CheckIfTimeout:{e.Message.ToString()}. Update {upd2.Title} installedResult: {installedResult}");
                        }
                    }
                    else
                    {
                        // Forced and shutdown reboot packages, and every package when timeout
                        // handling is off, run synchronously on this thread.
                        installedResult = installer.InstallUpdate(ref iRetReference);
                    }
                    installationTimer.Stop();
                    KeyProcessLogger.Instance.SetCurrentInstallingPackageReturnCode(iRetReference.ToString());
                    // A resume during installation triggers the delay before any detection runs.
                    CheckToDelayFromResume();
                    LogUtil.Logger.Info(string.Format("Update {0} installedResult: {1} returncode: {2} before detect install", upd2.Title, installedResult, iRetReference));
                    {
                        bool isForceFail = false;
                        if (!installedResult)
                        {
                            // The package's own cancel return codes are parsed from RCcancel and
                            // compared with the installer's return code.
                            if (upd2.GetInstallCommands.RCcancel != "")
                            {
                                foreach (long tmp in StringUtilities.ExtractDataFromRCString(upd2.GetInstallCommands.RCcancel))
                                {
                                    if (tmp == iRetReference)
                                    {
                                        isCancelByRc = true;
                                        break;
                                    }
                                }
                            }
                            
                            // A code matched either by the built-in table or by RCcancel makes the
                            // update a cancel candidate. Whether it is reported as canceled
                            // depends on the environment checks below; otherwise it becomes a
                            // failure.
                            if (MatchCancelCondition(iRetReference, upd2) || isCancelByRc)
                            {
                                Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo("return code match cancel condition，update was cancelled", iRetReference.ToString());
                                string systemuapVersion = string.Empty;
                                systemuapVersion = EnvironmentManager.CurrentUapVersion;
                                bool enableResultList = false;
                                if (!string.IsNullOrEmpty(systemuapVersion))
                                {
                                    // Commas are turned into dots before parsing, so "10,2209,2,0"
                                    // parses as 10.2209.2.0 and meets the threshold. Any lower
                                    // version falls back to a failure.
                                    Version uapVersion = Version.Parse(systemuapVersion.Replace(",", "."));
                                    Version cacelCodeSupportVersion = Version.Parse("10.2209.2.0");
                                    if (uapVersion >= cacelCodeSupportVersion)
                                    {
                                        enableResultList = true;
                                    }
                                    else
                                    {
                                        LogUtil.Logger.Info($"This UWP Version is not compatible with return cancel code. Version: {uapVersion}");
                                    }
                                }
                                else if (EnvironmentUtilities.IsBaiyingInstalled() || EnvironmentManager.Instance.IsControlledByLDM())
                                {
                                    // Without a version string, either of the two environment
                                    // checks also allows the canceled result.
                                    enableResultList = true;
                                }

                                if (enableResultList == true)
                                {
                                    // Refreshes detection data before the update is recorded as
                                    // CANCELED. This path also clears the reboot flag and the
                                    // continuation setup and cascades to dependents.
                                    upd2.GetDetectVersion();
                                    // update status which during cancel are not need reboot ,assume that no reboot need when install update.
                                    Tvsu.Util.ExitWindows.BNeedReboot = false;
                                    this.CleanRegistry();
                                    database.ChangeStatus(upd2, UpdateStatus.CANCELED);
                                    database.ChangeInstallDate(upd2, false);
                                    updatetasklistdatabase.CacheMetricData(upd2.Package.Id, installationTimer.Elapsed.TotalSeconds.ToString(), iRetReference.ToString(), "true", "");
                                    updatetasklistdatabase.ChangeUpdateTaskStatus(upd2.Package.Id, UpdateTaskStatus.canceled);
                                    updHist.SaveUpdateHistory(upd2, "Canceled", "failure(rcCancel=" + iRetReference + ")");
                                    LogUtil.Logger.Info(string.Format("Update {0} installation canceled", upd2.Title));
                                    this.UpdateChildPackages(upd2);
                                    continue;
                                }
                                else
                                {
                                    isForceFail = true;
                                }
                            }
                        }
                        
                        // Entered when no forced failure was decided, and also after a timeout
                        // even if the cancel check forced one.
                        if (!isForceFail || isInstallTimeout)
                        {
                            bool skipDetectInstall = false;
                            if (upd2.Package.Reboot != null)
                            {
                                if (upd2.Package.Reboot.Type == Tvt.XmlPackageProcessor.RebootType.NEXTSESSIONFORCED ||
                                upd2.Package.Reboot.Type == Tvt.XmlPackageProcessor.RebootType.NEXTSESSIONSHUTDOWN ||
                                upd2.Package.Reboot.Type == Tvt.XmlPackageProcessor.RebootType.SCHEDULEREBOOT)
                                {
                                    // Reboot-type packages are not detected now. A forced package
                                    // whose installer failed is recorded as INSTALL_FAILED right
                                    // away.
                                    if (upd2.Package.Reboot.Type == Tvt.XmlPackageProcessor.RebootType.NEXTSESSIONFORCED && !installedResult)
                                    {
                                        database.ChangeStatus(upd2, UpdateStatus.INSTALL_FAILED);
                                    }
                                    updatetasklistdatabase.CacheMetricData(upd2.Package.Id, installationTimer.Elapsed.TotalSeconds.ToString(), iRetReference.ToString(), "true", "");

                                    if (upd2.Package.Reboot.Type == Tvt.XmlPackageProcessor.RebootType.SCHEDULEREBOOT)
                                    {
                                        updHist.SaveUpdateHistory(upd2, "NotInstalled", isInstallTimeout ? "InstallTimeout" : null);
                                    }

                                    // With real-result support, the task list waits for detection
                                    // after the reboot. Otherwise it shows installfailed or
                                    // pendingreboot, based on the installer result.
                                    if (EnvironmentManager.Instance.IsShowRealResultSupported)
                                    {
                                        updatetasklistdatabase.ChangeUpdateTaskStatus(upd2.Package.Id, UpdateTaskStatus.pendingdetectinstall);
                                    }
                                    else
                                    {
                                        updatetasklistdatabase.ChangeUpdateTaskStatus(upd2.Package.Id, (installedResult == false) ? UpdateTaskStatus.installfailed : UpdateTaskStatus.pendingreboot);
                                        Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo("install failed", iRetReference.ToString());
                                    }
                                    LogUtil.Logger.Info(string.Format("Update {0} reboot type: {1} change status to pendingDetectInstall", upd2.Title, upd2.Package.Reboot.Type));
                                    if ((upd2.Package.Reboot.Type == Tvt.XmlPackageProcessor.RebootType.NEXTSESSIONFORCED ||
                                    upd2.Package.Reboot.Type == Tvt.XmlPackageProcessor.RebootType.NEXTSESSIONSHUTDOWN) &&
                                    (EnvironmentManager.Instance.IsShowRealResultSupported || installedResult))
                                    {
                                        // Ends the whole loop. The remaining packages, already
                                        // marked INSTALL_AFTER_REBOOT by SaveStatus when this was
                                        // not the last one, wait for the reboot.
                                        break;
                                    }
                                    // Other combinations skip detection without being forced to
                                    // fail, for example SCHEDULEREBOOT, or a failed shutdown
                                    // package without real-result support.
                                    skipDetectInstall = true;
                                }
                            }

                            if (!skipDetectInstall)
                            {
                                bool detectInstallResult = false;
                                // Driver packages whose title contains "WAN " take the installer
                                // result as the detection result instead of running detection.
                                if (upd2.Title.Contains("WAN ") && upd2.Package.PackageType.Type == Tvt.XmlPackageProcessor.PackageType.DRIVER)
                                {
                                    LogUtil.Logger.Info(string.Format("Update {0} is WWAN driver package, rc is {1}", upd2.Title, installedResult));
                                    detectInstallResult = installedResult;
                                }
                                else
                                {
                                    LogUtil.Logger.Info(string.Format("Update {0} detect install preparation begin", upd2.Title));
                                    EgatherManager.InvalidateEgather();
                                    GUR2 gur = GUR2.CreateGurAfterInstall(upd2);
                                    gur.SetXmlDescriptor(upd2);
                                    gur.IsAfterInstall = true;
                                    LogUtil.Logger.Info(string.Format("Update {0} detect install preparation end", upd2.Title));
                                    string hardwareId = string.Empty;
                                    // Detection receives true only for packages whose reboot type
                                    // is NONE.
                                    bool installResult = (upd2.Package.Reboot != null && upd2.Package.Reboot.Type == Tvt.XmlPackageProcessor.RebootType.NONE);
                                    detectInstallResult = gur.DetectInstall(ref hardwareId, installResult);
                                    if (detectInstallResult)
                                    {
                                        if (upd2.Package?.PackageType?.Type == Tvt.XmlPackageProcessor.PackageType.DRIVER)
                                        {
                                            // Driver packages record the hardware ID found by
                                            // detection.
                                            upd2.HardwareId = hardwareId;
                                            database.ChangeHardwareId(upd2, false);
                                        }
                                    }
                                    LogUtil.Logger.Info(string.Format("Update {0} installedResult: {1} after detect install", upd2.Title, detectInstallResult));
                                }

                                if (detectInstallResult)
                                {
                                    updHist.SaveUpdateHistory(upd2, "InstallSuccess", isInstallTimeout ? "InstallTimeout" : null);
                                    updatetasklistdatabase.CacheMetricData(upd2.Package.Id, installationTimer.Elapsed.TotalSeconds.ToString(), iRetReference.ToString(), "true", "");
                                    updatetasklistdatabase.ChangeUpdateTaskStatus(upd2.Package.Id, UpdateTaskStatus.installed, isRebootNeeded: IsReboot);
                                    database.ChangeStatus(upd2, UpdateStatus.INSTALL_SUCCESSFUL);
                                    switch (upd2.Package.Severity.Type)
                                    {
                                        case Tvt.XmlPackageProcessor.SeverityType.CRITICAL:
                                            UpdateXML(upd2.Title);
                                            break;
                                    }
                                    LogUtil.Logger.Info(string.Format("Update {0} was installed successfully", upd2.Title));
                                    // The working directory is restored before cleaning. A UNC
                                    // path that is no longer reachable is reconnected first.
                                    if ((preinstallCurrentDir.StartsWith(@"\")) && !Directory.Exists(preinstallCurrentDir))
                                    {
                                        IUncAuthenticator ua = new TvsuUNCAuthenticator();
                                        ua.Connect(preinstallCurrentDir);
                                    }
                                    System.Environment.CurrentDirectory = preinstallCurrentDir;
                                    CleanFolder(upd2.LocalPath, arrList);
                                }
                                else if ((installedResult || isInstallTimeout) && upd2.Package.Reboot.Type == Tvt.XmlPackageProcessor.RebootType.NEXTSESSION && EnvironmentManager.Instance.IsShowRealResultSupported)
                                {
                                    // A NEXTSESSION package that ran or timed out but is not
                                    // detected yet is left pending detection, instead of failing,
                                    // when real-result support is on.
                                    LogUtil.Logger.Info($"RT3 Update {upd2.Title} detect install failed, show real result supported, timeout: {isInstallTimeout}");

                                    updHist.SaveUpdateHistory(upd2, "NotInstalled", isInstallTimeout ? "InstallTimeout" : null);
                                    updatetasklistdatabase.ChangeUpdateTaskStatus(upd2.Package.Id, UpdateTaskStatus.pendingdetectinstall);
                                }
                                else
                                {
                                    isForceFail = true;
                                }
                            }
                        }

                        if (isForceFail)
                        {
                            string messageInfo = string.Empty;
                            // A return code of Int32.MinValue carries its explanation in
                            // InstallResultDesc, which is passed on to the metric.
                            if (iRetReference == Int32.MinValue)
                            {
                                messageInfo = EnvironmentManager.Instance.InstallResultDesc;
                            }

                            EnvironmentManager.Instance.IsInstallerExecuted = false;
                            EnvironmentManager.Instance.InstallResultDesc = string.Empty;

                            // update status which during failed are not need reboot ,assume that no reboot need when install update.
                            Tvsu.Util.ExitWindows.BNeedReboot = false;

                            // The failure path clears the reboot flag and the continuation setup,
                            // records the failure in the database, history and task list, and
                            // cascades to dependents.
                            this.CleanRegistry();
                            database.ChangeStatus(upd2, UpdateStatus.INSTALL_FAILED);
                            database.ChangeInstallDate(upd2, false);
                            updHist.SaveUpdateHistory(upd2, "InstallFailed", isInstallTimeout ? "InstallTimeout" : null);
                            updatetasklistdatabase.CacheMetricData(upd2.Package.Id, installationTimer.Elapsed.TotalSeconds.ToString(), iRetReference.ToString(), "true", messageInfo);
                            updatetasklistdatabase.ChangeUpdateTaskStatus(upd2.Package.Id, UpdateTaskStatus.installfailed);
                            LogUtil.Logger.Info(string.Format("Update {0} installation failed", upd2.Title));
                            this.UpdateChildPackages(upd2);
                        }
                    }
                }
                catch (System.IO.FileNotFoundException e)
                {
                    isErrorCheckOut = true;
                    LogUtil.Logger.Error(string.Format("File not found"));
                }
                catch (Exception e)
                {
                    isErrorCheckOut = true;
                    LogUtil.Logger.Error(e.Message.ToString());
                }
                finally
                {
                    // Runs on every exit from the try, including continue and break. It resets
                    // progress, the shared environment fields, the current installer and the
                    // working directory for the next package.
                    installer.Progress = 100;
                    EnvironmentManager.Instance.IsInstallerExecuted = false;
                    EnvironmentManager.Instance.InstallResultDesc = string.Empty;
                    EgatherManager.InvalidateEgather();
                    currentInstaller = null;
                    //back to temp directory
                    if ((preinstallCurrentDir.StartsWith(@"\")) && !Directory.Exists(preinstallCurrentDir))
                    {
                        IUncAuthenticator ua = new TvsuUNCAuthenticator();
                        ua.Connect(preinstallCurrentDir);
                    }
                    System.Environment.CurrentDirectory = preinstallCurrentDir;
                }

                // isErrorCheckOut is reset after use, so only the package that threw is marked
                // installfailed here.
                if (isErrorCheckOut)
                {
                    updatetasklistdatabase.ChangeUpdateTaskStatus(upd2.Package.Id, UpdateTaskStatus.installfailed);
                    isErrorCheckOut = false;
                }
            }
        }

        /// <summary>
        /// Timeout handling requires a reboot node, the EnableSystemUpdateTimeoutHandling setting,
        /// and a reboot type of NONE, NEXTSESSION or SCHEDULEREBOOT. Forced and shutdown packages
        /// are therefore always run without a limit.
        /// </summary>
        private bool ShouldUseInstallerTimeout(Update update)
        {
            if (update?.Package?.Reboot == null)
            {
                LogUtil.Logger.Info($"Reboot node is null");
                return false;
            }

            if (!HypothesisSettings.GetInstance().EnableSystemUpdateTimeoutHandling)
            {
                LogUtil.Logger.Info($"EnableSystemUpdateTimeoutHandling is false");
                return false;
            }

            var supportedRebootTypes = new System.Collections.Generic.List<Tvt.XmlPackageProcessor.RebootType>()
            {
                Tvt.XmlPackageProcessor.RebootType.NONE,
                Tvt.XmlPackageProcessor.RebootType.NEXTSESSION,
                Tvt.XmlPackageProcessor.RebootType.SCHEDULEREBOOT
            };

            return supportedRebootTypes.Contains(update.Package.Reboot.Type);
        }

        /// <summary>
        /// Cascades a failure. When IsFailed holds, each pending descendant along the child tree
        /// and along the coreq tree is failed, and then pending statuses are rewritten for the
        /// whole list.
        /// </summary>
        public void UpdateChildPackages(Update update)
        {
            if (IsFailed(update))
            {
                CancelUpdateTree(update, false);//asc childs
                CancelUpdateTree(update, true);//asc coreqs
                this.ChangePendingStatus();
            }
        }

        /// <summary>
        /// Marks one update INSTALL_FAILED, sets its install date to now, and logs which update
        /// started the cascade. Database writes are skipped until PreProcess has set both
        /// databases, but the continuation cleanup and the date change still happen.
        /// </summary>
        public void CancelUpdate(Update update, Update originalUpdate)
        {
            UpdateHistoryManager updHist = new UpdateHistoryManager();
            this.CleanRegistry();

            update.InstallDate = DateTime.Now.Ticks;

            if (database != null && updatetasklistdatabase != null)
            {
                database.ChangeStatus(update, UpdateStatus.INSTALL_FAILED);
                database.ChangeInstallDate(update, false);
                updatetasklistdatabase.ChangeUpdateTaskStatus(update.Package.Id, UpdateTaskStatus.installfailed);
                updHist.SaveUpdateHistory(update, "InstallFailed", "");
                LogUtil.Logger.Info(string.Format("Because coreq update installation failed {0}, Update {1} installation failed", originalUpdate.Title, update.Title));
            }
        }

        /// <summary>
        /// Works like the overload above, except that it keeps an install date that is already set
        /// and logs without an originating update.
        /// </summary>
        public void CancelUpdate(Update update)
        {
            UpdateHistoryManager updHist = new UpdateHistoryManager();
            this.CleanRegistry();

            if (update.InstallDate == 0)
            {
                update.InstallDate = DateTime.Now.Ticks;
            }

            if (database != null && updatetasklistdatabase != null)
            {
                database.ChangeStatus(update, UpdateStatus.INSTALL_FAILED);
                database.ChangeInstallDate(update, false);
                updHist.SaveUpdateHistory(update, "InstallFailed", "");
                updatetasklistdatabase.ChangeUpdateTaskStatus(update.Package.Id, UpdateTaskStatus.installfailed);
                LogUtil.Logger.Info(string.Format("Update installation failed {0}, change status and install date in database", update.Title));
            }
        }

        /// <summary>
        /// True when the update or any coreq below it has a failed or canceled status and the
        /// update has children or a coreq array. It is also true when any of its coreqs is failed
        /// by this same rule. For example, a failed update with no children and a null coreq array
        /// gives false, so nothing is cascaded.
        /// </summary>
        public bool IsFailed(Update update)
        {
            ArrayList al = new ArrayList();
            al.Add(update);
            // Wrapping the update in a one-element array lets CoreqInstallFailed test the update's
            // own status along with its coreqs.
            bool failed = CoreqInstallFailed(al.ToArray(typeof(Update)) as Update[]) && (update.Detector.ChildUpdates.Length != 0 || update.Detector.CoreqUpdates != null);

            if (update.Detector.CoreqUpdates != null && !failed && update.Detector.CoreqUpdates.Length > 0)
            {
                foreach (var item in update.Detector.CoreqUpdates)
                {
                    // Once one coreq is found failed, the remaining coreqs are not evaluated.
                    if (!failed)
                        failed = IsFailed(item);
                }
            }

            return failed;
        }

        /// <summary>
        /// it sets an update and his childs in cancel status
        /// </summary>
        /// <param name="update">update to cancel</param>
        /// <param name="asc">true for coreqs , false for childs</param>
        public void CancelUpdateTree(Update update, bool asc, Update originalUpdate = null)
        {
            // originalUpdate stays the root of the walk, so every log line names the update that
            // started it.
            if (originalUpdate == null)
            {
                originalUpdate = update;
            }

            // Each visited update that is not already CANCELED is failed; the root itself need not
            // be pending.
            if (update.Status != Beans.UpdateStatus.CANCELED)
            {
                this.CancelUpdate(update, originalUpdate);
            }

            Update[] updArray = asc ? update.Detector.CoreqUpdates : update.Detector.ChildUpdates;
            if (updArray != null && updArray.Length > 0)
            {
                foreach (Update itemUpd in updArray)
                {
                    // Only descendants still INSTALL_PENDING in memory are visited. Installed,
                    // failed or canceled branches are left as they are, and the walk stops there.
                    if (itemUpd.Status == Beans.UpdateStatus.INSTALL_PENDING)
                    {
                        this.CancelUpdateTree(itemUpd, asc, originalUpdate);
                    }
                }
            }
        }

        /// <summary>
        /// Decides from the installer return code whether the result counts as a cancel. Codes are
        /// compared as decimal text, and each rule can only set the result to true, so any matching
        /// rule wins.
        /// </summary>
        public static bool MatchCancelCondition(int iRet, Update upd)
        {
            bool IsCancel = false;
           
            // These two codes count as a cancel for every package.
            List<string> equalsConditionCodes = new List<string>() { "1618", "-1073741510" };
            // These codes count only for BIOS packages, recognised by a name starting with "bios_"
            // in any case or by the type BIOSUPDATE. For example, code 10 from a package named
            // "BIOS_X" gives true.
            List<string> equalsConditionCodesForBeginStr = new List<string> { "-1", "-10", "10", "11" };
            // Code 20 counts for firmware packages, named "fw_..." or typed FLASHBIOSUPDATE.
            List<string> fsFailureCodes = new List<string> { "20" };
            List<string> equalsConditionCodesForBeginStrBios = new List<string> { "-1", "-10", "10", "11", "1", "2", "4", "1701", "1702" };

            IsCancel = equalsConditionCodes.Contains(iRet.ToString()) ? true : IsCancel;

            if (equalsConditionCodesForBeginStr.Contains(iRet.ToString()))
            {
                if (upd.Package.Name.ToLower().StartsWith("bios_") || upd.Package.PackageType.Type == Tvt.XmlPackageProcessor.PackageType.BIOSUPDATE)
                {
                    IsCancel = true;
                }
            }

            if (fsFailureCodes.Contains(iRet.ToString()))
            {
                if (upd.Package.Name.ToLower().StartsWith("fw_") || upd.Package.PackageType?.Type == Tvt.XmlPackageProcessor.PackageType.FLASHBIOSUPDATE)
                    IsCancel = true;
            }

            if (upd != null && upd.Package?.Brand?.Type != null)
            {
                switch (upd.Package.Brand.Type)
                {
                    // One brand value accepts a longer code list for BIOS packages.
                    case Tvt.XmlPackageProcessor.Brand.THINKCENTRE:
                        if (equalsConditionCodesForBeginStrBios.Contains(iRet.ToString()))
                        {
                            if (upd.Package.Name.ToLower().StartsWith("bios_") || upd.Package.PackageType.Type == Tvt.XmlPackageProcessor.PackageType.BIOSUPDATE)
                            {
                                IsCancel = true;
                            }
                        }
                        break;
                    default:
                        break;
                }
            }


            // Code -1 also counts when the first install command line refers to a .msu file,
            // compared in lower case.
            if (iRet.ToString() == "-1")
            {
                if (upd?.Package?.Install?.Cmdline != null && upd.Package.Install.Cmdline.Length > 0 && upd.Package.Install.Cmdline[0].Commad.ToLower().Contains(".msu"))
                {
                    IsCancel = true;
                }
            }
            return IsCancel;
        }

        /// <summary>
        /// Removes the entry with a matching title from the session's criticalupdates.xml, lowers
        /// the count attribute and stamps lastUpdate. A missing file, or any error while editing,
        /// leaves the file untouched.
        /// </summary>
        private static void UpdateXML(string title)
        {
            // The two version parts are tested separately: major must be at least 6 and minor at
            // least 2.
            if (System.Environment.OSVersion.Version.Major >= 6 && System.Environment.OSVersion.Version.Minor >= 2)
            {
                string filename = EnvironmentManager.GetAppDataFolder() + @"session\criticalupdates.xml";
                if (!File.Exists(filename))
                    return;

                try
                {
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    doc.Load(filename);

                    System.Xml.XmlNode nodeAux = null;
                    // Only the first entry whose title text is exactly equal is removed.
                    foreach (System.Xml.XmlNode node in doc.DocumentElement.SelectNodes("//criticalupdates//criticalupdate"))
                    {
                        System.Xml.XmlNode titleNode = node.SelectSingleNode("title");
                        if (titleNode != null && titleNode.InnerText == title)
                        {
                            nodeAux = node;
                            break;
                        }
                    }
                    if (nodeAux != null)
                    {
                        doc.DocumentElement.RemoveChild(nodeAux);

                        string strAux = doc.DocumentElement.GetAttribute("count");
                        int intAux = 0;
                        // A missing or unparsable count gives 0, and the clamp keeps it at 0 after
                        // the decrement. A count of "3" becomes "2".
                        int.TryParse(strAux, out intAux);
                        intAux--;
                        if (intAux < 0)
                            intAux = 0;
                        doc.DocumentElement.SetAttribute("count", intAux.ToString());

                        // The date is written as year-month-day with a two-digit month and day.
                        doc.DocumentElement.SetAttribute("lastUpdate",
                            DateTime.Now.Year.ToString() + "-" + DateTime.Now.Month.ToString("00") + "-" + DateTime.Now.Day.ToString("00"));

                        doc.Save(filename);

                        // A successful removal is also reported through an ETW message.
                        ETWLib etw = new ETWLib();
                        etw.Init();
                        etw.LogMessage(string.Format("update install successful,title: {0}", title));
                    }
                }
                catch (Exception e)
                {

                }
            }
        }

        /// <summary>
        /// Builds the list of files CleanFolder must keep. External, license, readme and XML
        /// descriptor files are always included; installer files are added only when
        /// KeepInstallerFile is YES in any case. Doubled backslashes are collapsed so entries
        /// compare against paths returned by Directory.GetFiles.
        /// </summary>
        private void FillArrayList(ArrayList list, Update upd)
        {
            foreach (FileToDownloadBean file in upd.GetExternalFiles())
            {
                if (!list.Contains(file.LocalPath))
                {
                    list.Add(file.LocalPath.Replace(@"\\", @"\"));
                }
            }
            if (EnvironmentManager.Instance.KeepInstallerFile.ToUpper() == "YES")
            {
                foreach (FileToDownloadBean file in upd.GetInstallerFiles())
                {
                    if (!list.Contains(file.LocalPath))
                    {
                        list.Add(file.LocalPath.Replace(@"\\", @"\"));
                    }
                }
            }
            foreach (FileToDownloadBean file in upd.GetLicenseFiles())
            {
                if (!list.Contains(file.LocalPath))
                {
                    list.Add(file.LocalPath.Replace(@"\\", @"\"));
                }
            }

            foreach (FileToDownloadBean file in upd.GetReadmeFiles())
            {
                if (!list.Contains(file.LocalPath))
                {
                    list.Add(file.LocalPath.Replace(@"\\", @"\"));
                }
            }

            foreach (FileToDownloadBean file in upd.GetXmlDescriptorFile())
            {
                if (!list.Contains(file.LocalPath))
                {
                    list.Add(file.LocalPath.Replace(@"\\", @"\"));
                }
            }
        }

        /// <summary>
        /// Deletes every subdirectory, and every file not in arrList, from a package folder,
        /// ignoring failures. It acts only when dir contains session\Repository\ followed by its
        /// own last segment. For "C:\X\session\Repository\pkg1\" the segment is "pkg1" and the
        /// check passes, while "C:\Temp\pkg1" returns untouched.
        /// </summary>
        private void CleanFolder(string dir, ArrayList arrList)
        {
            string d1 = dir.Replace(@"\\",@"\");
            if (d1.EndsWith(@"\"))
                d1 = d1.Substring(0, d1.Length-1);
            // The trailing backslash is trimmed first, so the last segment is the folder name
            // rather than an empty string.
            string d2 = d1.Substring(d1.LastIndexOf(@"\") + 1);
            if (!dir.Contains(@"session\Repository\" + d2))
            {
                return;
            }

            string[] dirs = System.IO.Directory.GetDirectories(dir);
            if (dirs != null)
            {
                foreach (string s in dirs)
                {
                    try
                    {
                        DiskUtilities.DeleteDirectory(s);
                    }
                    catch
                    {
                    }
                }
            }

            string[] files = System.IO.Directory.GetFiles(dir);
            if (files != null)
            {
                foreach (string s in files)
                {
                    // The comparison is exact string equality, so kept paths must be spelled as
                    // GetFiles returns them.
                    if (!arrList.Contains(s))
                    {
                        try
                        {
                            System.IO.File.Delete(s);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts updates that are not hidden and returns 0 for a null list; this is the total
        /// shown in progress events.
        /// </summary>
        private int CountUpdateToShow(ArrayList updateList)
        {
            int result = 0;

            if (updateList != null)
            {
                foreach (object item in updateList)
                {
                    if (!((Update)item).Package.Hide)
                    {
                        result++;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Runs the continuation setup and cleanup pair twice in a row.
        /// </summary>
        public static void Main()
        {
            PackageInstallerProcess p1 = new PackageInstallerProcess();
            p1.WriteInRegistry();
            p1.CleanRegistry();
            p1.WriteInRegistry();
            p1.CleanRegistry();
        }
    }
}
