/*
 * Parses and screens each package descriptor XML that an earlier step downloaded, turning the
 * session's requested updates into the list that later steps may act on. PreProcess takes
 * session.UpdateRequest. Start walks it one entry at a time through signature, hash, policy and
 * checksum checks, and works out where each package's installers come from. PostProcess hands the
 * survivors back as session.UpdateResponse. Accepted updates are also stored in DataBase and
 * written to update history, and packages rejected by signature or filtering have their local
 * folders deleted once the loop ends. Cancel only sets a flag that Start checks between packages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using GarneVel.SystemUpdateAddin.Cmd;
using Tvsu.Beans;
using Tvsu.Environment;
using Tvsu.Util;
using System.IO;
using Tvt.Util;
using Tvt.Util.Enum;
using Tvt.XmlPackageProcessor;
using Tvsu.Sdk;
using Tvsu.Sdk.Event;
using System.Xml;
using Evritra.CertificateValidation;
using GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using Tvt.Helpcenter.LocalRepository;
using Tvt.UNC_Authenticator;
using Tvt.UNCObject;
using Tvsu.UpdateHistory;
using Tvsu.UNC_Authenticator;
using Evritra.VantageService.Utilities.LogUtil;
using System.Text;
using Tvt.FileDownloader;
using Tvt.Helpcenter.BootswatchInterface;
using Evritra.VantageService.Utilities;

namespace Tvsu.Engine.Process
{
    public class DescriptorLoaderProcess : AbstractProcess
    {
        /// <summary>
        /// Set by Cancel and read at the top of each loop pass in Start, so cancellation takes
        /// effect between packages, not in the middle of one.
        /// </summary>
        private bool cancel = false;
        /// <summary>
        /// When true, each parsed update goes through the group policy package-type filter; when
        /// false, the AutoUpdateRequest filter is used instead, if one was given.
        /// </summary>
        private bool IsCmdNeedFilter = true;
        private ExecuteType ExecuteType;
        private AutoUpdateRequest AutoUpdateRequest;
        /// <summary>
        /// The requested updates taken from the session in PreProcess; Start iterates it and the
        /// progress getter divides by its count.
        /// </summary>
        private IList updatesList;
        /// <summary>
        /// Accepted updates collected by Start; it is always created as an ArrayList, which the
        /// cast passed to GetUpdateListAsString relies on.
        /// </summary>
        private IList updatesResponse;
        /// <summary>
        /// Number of packages Start has begun, incremented before each package is checked, so
        /// skipped and failed packages count too.
        /// </summary>
        private int updateLoad = 0;
        /// <summary>
        /// Optional callback given the ServerURL of each non-HTTP package before its repository
        /// type is decided.
        /// </summary>
        private searchingFolderDelegate sfolderDelegate;
        private string groupProcessName = "DownloaderGroup";
        private string ProcessName = "DescriptorLoaderProcess";

        private const string HTTPS = "HTTPS://";

        public DescriptorLoaderProcess():base() { }
        public DescriptorLoaderProcess(searchingFolderDelegate sfDelegate, ExecuteType executeType, bool isCmdNeedFilter,
            AutoUpdateRequest autoUpdateRequest = null) :
            base()
        {
            sfolderDelegate = sfDelegate;
            ExecuteType = executeType;
            IsCmdNeedFilter = isCmdNeedFilter;
            AutoUpdateRequest = autoUpdateRequest;
        }

        /// <summary>
        /// Percentage of requested packages started so far, using integer division: with 4
        /// requested and 3 started, 3*100/4 gives 75. Reports 0 before PreProcess has run or before
        /// the first package.
        /// </summary>
        public override IEvent progress
        {
            get
            {
                CommonProcessEvent processEvent = new CommonProcessEvent();
                processEvent.GroupProcessName = GroupProcessName;
                processEvent.ProcessName = processName;
                if (updatesList != null && updateLoad != 0)
                {
                    processEvent.Progress = updateLoad * 100 / updatesList.Count;
                }
                else
                {
                    processEvent.Progress = 0;
                }
                return processEvent;
            }
        }

        public override string GroupProcessName => groupProcessName;

        public override string processName => ProcessName;

        /// <summary>
        /// Must run before Start, because Start iterates updatesList and a foreach over a null list
        /// would throw.
        /// </summary>
        public override void PreProcess()
        {
            KeyProcessLogger.Instance.SetCurrentUpdateSubPhase(UpdateSubPhase.ParsingPackagesDescriptionFiles);
            updatesList = session.UpdateRequest;
        }

        /// <summary>
        /// Publishes the accepted list to the session and resets the shared UNC connector flag to
        /// false for whatever runs next.
        /// </summary>
        public override void PostProcess()
        {
            session.UpdateResponse = updatesResponse;
            UNCAuthenticator.ConnectFromConnector = false;
        }

        /// <summary>
        /// Clears the database first, so it ends up holding only the updates accepted in this run.
        /// An exception inside a package's try block is logged and that package is skipped; only
        /// cancellation and a ConnectionFailureException with the exact message 'Unable to access
        /// local repository' stop the whole loop.
        /// </summary>
        public override void Start()
        {
            Update update = new Update();

            DataBase dataBase = DataBase.Instance;
            dataBase.CleanDatabase();

            updatesResponse = new ArrayList();

            // Declared outside the loop, so when a package has no install commands this keeps the
            // value set for an earlier package.
            string command = string.Empty;

            bool canAccess;
            string updateType = SchedulePackageType.Critical.ToString();
            string updateSwitch = RecommendedSwitch.ON.ToString();
            Dictionary<string, PackageTypeSwitch> autoCategoriesPackageTypeSwitch = new Dictionary<string, PackageTypeSwitch>();
            // Fills updateType, updateSwitch and the category dictionary with the scheduler
            // settings; these are used below only for bvtcommandline runs.
            bool isNeedScheduler = SuSdk.Instance.IsNeedSchedulerAndGetSchedulerInfo(ref updateType, ref updateSwitch, autoCategoriesPackageTypeSwitch, EnvironmentManager.IsFirstTimeScheduler);
            // Folders queued for recursive deletion after the loop. Only signature failures and
            // filter rejections are added, so packages skipped for hash, checksum or repository
            // errors keep their folders.
            List<string> rejectedUpdatePaths = new List<string>();

            foreach (Update updt in updatesList)
            {
                // Thrown outside the try block, so the per-package catch does not swallow it and
                // it ends Start.
                if (cancel)
                {
                    LogUtil.Logger.Info("The user was cancel the operation");
                    throw new UserCancelException("The user was cancel the operation");
                }

                updateLoad++;

                string xmlPath = "";

                FileStream fs = null;
                StreamReader sr = null;

                // Only reports a metric for a file already marked as CRC-failed; processing of the
                // package continues either way.
                if (EnvironmentUtilities.IsCrcFailedFile(updt.LocalPath + "\\" + updt.FileName))
                {
                    SendMetricsNotValidatedXMLCrc(updt, updt.XMLSHA256,
                        EnvironmentUtilities.GetFailedComputedCrc(updt.LocalPath + "\\" + updt.FileName));
                }

                try
                {
                    
                    xmlPath = updt.LocalPath + updt.FileName;

                    // Check if the file exists and use a new FileStream
                    if (!File.Exists(xmlPath))
                    {
                        throw new Exception("Failed to validate update XML2 file because the file does not exist.");
                    }
                    else
                    {
                        fs = new FileStream(xmlPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    }

                    sr = new StreamReader(fs, Encoding.UTF8);
                    string xmlContents = sr.ReadToEnd();

                    XMLFileValidator validator = new XMLFileValidator();

                    // PreserveWhitespace keeps the document exactly as read, which signature
                    // validation depends on; a null XmlResolver stops the parser from fetching
                    // external entities or DTDs.
                    XmlDocument xmlDoc = new XmlDocument
                    {
                        PreserveWhitespace = true,
                        XmlResolver = null
                    };

                    xmlDoc.LoadXml(xmlContents);

                    // The trust status is always computed but is only enforced when
                    // PackageSignature is enabled.
                    TrustStatus trustStatus = validator.GetTrustStatus(xmlDoc);

                    if(EnvironmentManager.Instance.PackageSignature == true)
                    {
                        if (trustStatus != TrustStatus.Success)
                        {
                            LogUtil.Logger.Info(String.Format("Trust Status: {0}. Fail to validate {1}. Cannot process package because the xml file digital signature is invalid", trustStatus, xmlPath));
                            // Rejected here before any hash check; the folder is deleted after the
                            // loop.
                            rejectedUpdatePaths.Add(updt.LocalPath);
                            sr.Close();
                            fs.Close();
                            continue;
                        }
                    }

                    // Reset position to 0 for next read
                    fs.Position = 0; 

                    // ReadToEnd left the stream at its end, hence the reset above; hashing then
                    // reads fs from the start. The check is skipped when the request carries no
                    // XMLSHA256. A mismatch (compared ignoring case) throws into the catch, so the
                    // package is skipped but its folder is not deleted.
                    if (updt.XMLSHA256 != null)
                    {
                        string xmlSHA256 = CrcGenerator.GetSHA256Hash(fs);

                        if (!xmlSHA256.Equals(updt.XMLSHA256, StringComparison.OrdinalIgnoreCase))
                        {
                            if (fs != null)
                            {
                                SendMetricsNotValidatedXMLCrc(updt, updt.XMLSHA256, xmlSHA256);
                                fs.Close();
                            }

                            throw new Exception("Failed to validate update XML2 file due to an incorrect hash value.");
                        }
                    }

                    update = new Update(xmlPath, fs);
                    sr.Close();
                    fs.Close();

                    // The filters below apply only when the package has no severity override, or
                    // the override names the same type as its severity. A package whose override
                    // differs skips all of them.
                    if (update.Package?.SeverityOverride == null || update.Package?.SeverityOverride?.Type == update.Package?.Severity?.Type)
                    {
                        LogUtil.Logger.Info(String.Format("ExecuteType: {0}. isNeedScheduler: {1}", ExecuteType, isNeedScheduler));
                        // For command-line runs with a scheduler configured, the package must pass
                        // the same package-type and category filtering the scheduled auto update
                        // uses; an empty result list means it did not.
                        if (ExecuteType == ExecuteType.bvtcommandline && isNeedScheduler)
                        {
                            var info = SuSdk.setCriticalUpdateInfo(update);
                            ArrayList autoCriticalUpdates = new ArrayList();
                            SuSdk.CheckPackageTypeListForAutoUpdate(updateType, updateSwitch, autoCategoriesPackageTypeSwitch, autoCriticalUpdates, info);

                            if (autoCriticalUpdates.Count == 0)
                            {
                                LogUtil.Logger.Info(String.Format("Won't process the package - {0} - because it doesn't meet the UI Auto update filtering", xmlPath));
                                rejectedUpdatePaths.Add(updt.LocalPath);
                                continue;
                            }
                        }

                        LogUtil.Logger.Info(String.Format("IsCmdNeedFilter: {0}", IsCmdNeedFilter));
                        // The policy filter receives a one-element list and returns what survives;
                        // an empty list rejects the package.
                        if(IsCmdNeedFilter)
                        {
                            ArrayList updates = new ArrayList() { update };

                            var list = SuSdk.Instance.RemoveUpdatesByPackageTypePolicy(updates, ExecuteType, IsCmdNeedFilter);

                            if (list.Count == 0)
                            {
                                LogUtil.Logger.Info(String.Format("Won't process the package - {0} - because it doesn't meet the GP filtering", xmlPath));
                                rejectedUpdatePaths.Add(updt.LocalPath);
                                continue;
                            }
                        }
                        else if(AutoUpdateRequest != null)
                        {
                            // Only reached when policy filtering is off; the package is kept only
                            // if it matches the given AutoUpdateRequest.
                            var info = SuSdk.setCriticalUpdateInfo(update);
                            var result = info.IsRequestedPackage(AutoUpdateRequest);
                            if(!result)
                            {
                                LogUtil.Logger.Info(String.Format("Won't process the package - {0} - because it doesn't meet the SU Helper filtering", xmlPath));
                                rejectedUpdatePaths.Add(updt.LocalPath);
                                continue;
                            }
                        }
                    }

                    // post filter
                    Update tvsuConvert = update;

                    // Copies the request's location and metadata onto the update parsed from the
                    // XML file.
                    tvsuConvert.LocalPath = updt.LocalPath;
                    tvsuConvert.ServerURL = updt.ServerURL;
                    tvsuConvert.RepositoryLocation = updt.RepositoryLocation;
                    tvsuConvert.DisplayLicense = updt.DisplayLicense;
                    tvsuConvert.XMLSHA256 = updt.XMLSHA256;
                    tvsuConvert.Category = updt.Category;
                    tvsuConvert.Source = updt.Source;

                    // File names are lowercased before the checksum check. A package is skipped,
                    // without its folder being deleted, if any external or installer file carries
                    // a 40-character checksum.
                    if (update.Package.Files != null)
                    {
                        RenameFiles(update.Package.Files.Installers);
                        RenameFiles(update.Package.Files.Licenses);
                        RenameFiles(update.Package.Files.Readmes);
                        RenameFiles(update.Package.Files.AppIcons);
                        RenameFiles(update.Package.Files.Externals);

                        //Check file SHA-256
                        if (!checkFilesCrc(tvsuConvert.GetExternalFiles(), tvsuConvert) || !checkFilesCrc(tvsuConvert.GetInstallerFiles(), tvsuConvert))
                        {
                            continue;
                        }
                    }

                    // ToUpper makes both http and https URLs match; such packages are marked
                    // SUPPORTCENTER and skip the access checks below.
                    if (tvsuConvert.ServerURL.ToUpper().StartsWith("HTTP"))
                    {
                        tvsuConvert.RepositoryType = RepositoryTypes.SUPPORTCENTER;
                    }
                    else
                    {
                        if (sfolderDelegate != null)
                        {
                            sfolderDelegate(tvsuConvert.ServerURL);
                        }

                        // Packages of Local severity are marked LOCAL without checking that their
                        // installers are reachable.
                        if (tvsuConvert.Package.Severity.Equals(SeverityType.Local))
                        {
                            tvsuConvert.RepositoryType = RepositoryTypes.LOCAL;
                        }
                        else
                        {
                            // Starts true, so a package with no installer files counts as
                            // accessible and becomes LOCAL.
                            canAccess = true;
                            foreach (FileToDownloadBean fileToDownload in tvsuConvert.GetInstallerFiles())
                            {
                                string path = fileToDownload.ServerPath;

                                // In connector mode the parent folder is rebuilt by dropping the
                                // last path segment: \\srv\share\pkg\a.exe splits into '', '',
                                // srv, share, pkg, a.exe and becomes \\srv\share\pkg\ with a
                                // trailing separator. If the connector cannot connect, a direct
                                // UNC connection is tried.
                                if (UNCAuthenticator.ConnectFromConnector)
                                {
                                    string[] paths = path.Split(System.IO.Path.DirectorySeparatorChar);
                                    StringBuilder sb = new StringBuilder();
                                    for (int i = 0; i < paths.Length - 1; i++)
                                    {
                                        sb.Append(paths[i]);
                                        sb.Append(System.IO.Path.DirectorySeparatorChar.ToString());
                                    }

                                    string path2 = sb.ToString();

                                    Connector folderConnector = UNCAuthenticator.UNCConnector;
                                    folderConnector.DoEvent(UNCAction.Connect, path2);

                                    if (!((GeneralStatus)folderConnector.Current).IsSuccess)
                                    {
                                        LogUtil.Logger.Info("Can not connect to share folder via UNCServer " + path2 + ", try to use UNC.");
                                        ((IUncAuthenticator)new TvsuUNCAuthenticator()).Connect(path2);
                                    }
                                }

                                else if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(path)))
                                {
                                    LogUtil.Logger.Info("Can not open " + path + ", try to use UNC.");
                                    ((IUncAuthenticator)new TvsuUNCAuthenticator()).Connect(Path.GetDirectoryName(path));
                                }

                                // In connector mode the connector is asked whether the file
                                // exists; the first installer it reports missing ends the loop
                                // with canAccess false.
                                if (UNCAuthenticator.ConnectFromConnector)
                                {
                                    Connector connector = UNCAuthenticator.UNCConnector;

                                    connector.DoEvent(UNCAction.Exists, path);
                                    canAccess = ((GeneralStatus)connector.Current).IsSuccess;

                                    LogUtil.Logger.Info("Can not open " + path + " with UNCServer.");

                                    if (canAccess)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                                else
                                {
                                    // Without the connector, a missing installer file likewise
                                    // stops the loop and marks the package inaccessible.
                                    if (!File.Exists(path))
                                    {
                                        canAccess = false;
                                        LogUtil.Logger.Info("Can not open " + path);
                                        break;
                                    }
                                }
                            }

                            // LOCAL means every installer was found where the descriptor points;
                            // otherwise the package can only be kept as PRELOAD.
                            if (canAccess)
                            {
                                tvsuConvert.RepositoryType = RepositoryTypes.LOCAL;
                            }
                            else
                            {
                                // For inf installs the inf file name is checked; otherwise the
                                // install command line is.
                                InstallCommands commands = tvsuConvert.GetInstallCommands;
                                if (commands != null)
                                {
                                    if (tvsuConvert.Package.Install.Type == InstallType.inf)
                                    {
                                        command = commands.InfFile;
                                    }
                                    else
                                    {
                                        command = commands.InstallCommand;
                                    }
                                } //rare case! 

                                // A ServerURL starting with a backslash whose directory is not
                                // reachable is connected first, so the directory change below can
                                // succeed.
                                if (tvsuConvert.ServerURL.StartsWith(@"\") && !Directory.Exists(tvsuConvert.ServerURL))
                                {
                                    ((IUncAuthenticator)new TvsuUNCAuthenticator()).Connect(tvsuConvert.ServerURL);
                                }

                                //Check if the file exists in cur_update\\System Update 2.0 , limit in LAN
                                System.Environment.CurrentDirectory = tvsuConvert.ServerURL;
                                // CurrentDirectory is set to ServerURL just before this, so the
                                // relative names in CmdFileExist resolve inside the repository
                                // folder. This changes the process-wide working directory and
                                // leaves it changed. If nothing is found, the exception skips the
                                // package.
                                if (CmdFileExist(command))
                                {
                                    tvsuConvert.RepositoryType = RepositoryTypes.PRELOAD;
                                }
                                else
                                {
                                    throw new Exception("Error validating the update with local path = " + tvsuConvert.LocalPath + "  and file name = " + tvsuConvert.FileName + ", the update is not LOCAL or PRELOAD.");
                                }
                            }
                        }
                    }//end secondary if

                    // Only packages that reach this point are returned, stored in the database and
                    // recorded in history with status NotApplicable.
                    tvsuConvert.XMLFileSize = updt.XMLFileSize;

                    updatesResponse.Add(tvsuConvert);
                    dataBase.Add(tvsuConvert);

                    var history = new UpdateHistoryManager();
                    history.SaveUpdateHistory(tvsuConvert, UpdateStatus.NotApplicable.ToString(), string.Empty);
                }
                catch (Exception ex)
                {
                    if (sr != null)
                    {
                        sr.Close();
                    }

                    if (fs != null)
                    {
                        fs.Close();
                    }

                    // Errors are logged and the package is skipped. A ConnectionFailureException
                    // with exactly this message is rethrown, which aborts Start before the
                    // rejected folders are deleted.
                    LogUtil.Logger.Info("Getting the file " + ex.Message);

                    if (ex is ConnectionFailureException)
                    {
                        if (ex.Message == "Unable to access local repository")//rare case!
                        {
                            throw ex;
                        }
                    }

                }
            } //end foreach

            //for debugging
            LogUtil.Logger.Info(string.Format("Remaining updates after filtering (count={0}):\r\n{1}",
                updatesResponse.Count, GetUpdateListAsString((ArrayList)updatesResponse)));

            // Deletes each rejected package folder with its contents; a failure here is not caught
            // and propagates out of Start.
            foreach (string rejectedPath in rejectedUpdatePaths)
            {
                Directory.Delete(rejectedPath, true);
            }
        }

        /// <summary>
        /// Reports an XML hash mismatch to metrics, with the package name resolved from the
        /// package's XML path.
        /// </summary>
        private void SendMetricsNotValidatedXMLCrc(Update updt, string crcCompare, string actualCrc)
        {
            string packageName = EnvironmentUtilities.GetFailedCrcPackageName(updt.LocalPath + "\\" + updt.FileName);
            string details = "Compared XML CRC " + crcCompare + " with " + actualCrc + " and they do not match.";
            MetricCollectionSub.NotValidatedCRC("Success", "XML CRC's do not match", crcCompare, actualCrc, packageName, details);
        }

        /// <summary>
        /// Builds one log line per update, such as 'Title[reboot type 2]', using the numeric reboot
        /// type, or 'null' when the package has none.
        /// </summary>
        private string GetUpdateListAsString(ArrayList ups)
        {
            StringBuilder builder = new StringBuilder();
            foreach (Update s in ups)
            {
                string reboot;
                if (s.Package.Reboot != null)
                {
                    reboot = ((int)s.Package.Reboot.Type).ToString();
                }
                else
                {
                    reboot = "null";
                }
                builder.AppendFormat("{0}[reboot type {1}]\r\n", s.Title, reboot);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Lowercases every element name in the list in place. The case-sensitive comparison means
        /// only names that actually change are rewritten and logged. A null list is only logged.
        /// </summary>
        private void RenameFiles(FileList list)
        {
            if (list != null)
            {
                foreach (FileElement element in list)
                {
                    if (string.Compare(element.Name, element.Name.ToLower(), false) != 0)
                    {
                        element.Name = element.Name.ToLower();
                        LogUtil.Logger.Info("Renaming the files: " + list.Type.ToString() + " successfully.");
                    }
                }
            }
            else
            {
                LogUtil.Logger.Info("The list is not exist.");
            }
        }

        /// <summary>
        /// Returns false at the first file whose CRC is 40 characters long, which the message
        /// treats as not SHA-256, after recording a NotApplicable history entry. Any other length
        /// passes, and an empty list returns true.
        /// </summary>
        private bool checkFilesCrc(IList files, Update update)
        {
            foreach (FileToDownloadBean fileToDownload in files)
            {
                if (fileToDownload.CRC.Length == 40)
                {
                    UpdateHistoryManager history = new UpdateHistoryManager();
                    history.SaveUpdateHistory(update, UpdateStatus.NotApplicable.ToString(), "Cannot process package because the file CRC checksum is not SHA-256");
                    LogUtil.Logger.Info(String.Format("Fail to validate {0}. Cannot process package because the file CRC checksum is not SHA-256", fileToDownload.LocalPath));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only raises the flag; Start notices it when the next package begins.
        /// </summary>
        public override void Cancel()
        {
            cancel = true;
        }

        /// <summary>
        /// Splits on spaces and commas, then tries the first token as given and with .exe, .com and
        /// .bat appended, then every later token as given. For 'setup -s' it checks setup,
        /// setup.exe, setup.com, setup.bat and then -s. All names resolve against the current
        /// directory that Start sets.
        /// </summary>
        private bool CmdFileExist(string cmdLine)
        {
            // first part will be file name, left bytes will be parameters.
            // some command maybe contain parameters, like delold.cmd X1p10.exe
            char[] delimiter = { ' ', ',' };
            string[] fileStr = cmdLine.Split(delimiter);

            string exeFileStr = string.Format("{0}.exe", fileStr[0]);
            string comFileStr = string.Format("{0}.com", fileStr[0]);
            string batFileStr = string.Format("{0}.bat", fileStr[0]);
            if (System.IO.File.Exists(fileStr[0]) || System.IO.File.Exists(exeFileStr) || System.IO.File.Exists(comFileStr) || System.IO.File.Exists(batFileStr))
            {
                return true;
            }
            else
            {
                // if file not exist, check last part, which maybe is a file exist.
                if (fileStr.Length > 1)
                {
                    for (int i = 1; i < fileStr.Length; ++i)
                    {
                        if (File.Exists(fileStr[i]))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
